# P21 provision discovery: writes the device's current value of the setting the policy checks.
$logFolder = {0}
New-Item -ItemType Directory -Force -Path $logFolder | Out-Null
$logFile = Join-Path $logFolder 'Discovery.log'
$ciName = @'
{1}
'@
$expected = @'
{5}
'@
$getXml = [xml]@'
{6}
'@
"$(Get-Date -Format s) $ciName, policy {8} version {9}, unmanaged {7}: checking {4}" | Out-File $logFile -Append
try {{
    $instance = Get-CimInstance -Namespace '{2}' -ClassName '{3}' -ErrorAction Stop
    $current = [string]$instance.($getXml.DocumentElement.get_value.name)
}} catch {{
    $current = 'Unavailable'
    "$(Get-Date -Format s) $($_.Exception.Message)" | Out-File $logFile -Append
}}
"$(Get-Date -Format s) {4}: current '$current', expected '$expected'" | Out-File $logFile -Append
Write-Host $current
