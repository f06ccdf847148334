# P21 provision remediation: sends the signed commands to the instrumentation provider and records the policy applied.
$logFolder = {0}
New-Item -ItemType Directory -Force -Path $logFolder | Out-Null
$logFile = Join-Path $logFolder 'Remediation.log'
$ciName = @'
{1}
'@
$getXml = @'
{5}
'@
$execXml = @'
{6}
'@
$value = @'
{8}
'@
"$(Get-Date -Format s) $ciName, policy {10} version {11}, unmanaged {9}: setting {7} to '$value'" | Out-File $logFile -Append
try {{
    $result = Invoke-CimMethod -Namespace '{2}' -ClassName '{3}' -MethodName '{4}' -Arguments @{{ xml = $execXml }} -ErrorAction Stop
    "$(Get-Date -Format s) {4} returned $($result.ReturnValue)" | Out-File $logFile -Append
    $state = Invoke-CimMethod -Namespace '{2}' -ClassName '{3}' -MethodName '{4}' -Arguments @{{ xml = $getXml }} -ErrorAction Stop
    "$(Get-Date -Format s) state now: $($state.output)" | Out-File $logFile -Append
    if ($result.ReturnValue -ne 0) {{ [System.Environment]::Exit(1) }}
    $policyKey = 'HKLM:\SOFTWARE\IXVEVO\MIK\Policies\' + $ciName
    New-Item -Path $policyKey -Force | Out-Null
    Set-ItemProperty -Path $policyKey -Name PolicyGUID -Value '{10}'
    Set-ItemProperty -Path $policyKey -Name PolicyVersion -Value '{11}'
}} catch {{
    "$(Get-Date -Format s) $($_.Exception.Message)" | Out-File $logFile -Append
    [System.Environment]::Exit(1)
}}
Write-Output "0"
[System.Environment]::Exit(0)
