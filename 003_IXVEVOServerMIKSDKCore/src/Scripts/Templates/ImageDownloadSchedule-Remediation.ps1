# Image download schedule remediation: registers (Enable) or removes the weekly task that has the instrumentation provider download the recovery image.
$logFolder = {0}
New-Item -ItemType Directory -Force -Path $logFolder | Out-Null
$logFile = Join-Path $logFolder 'Remediation.log'
$ciName = @'
{1}
'@
$taskName = 'IXVEVO MIK Image Download - ' + $ciName
"$(Get-Date -Format s) $ciName, policy {8} version {9}, time frequency mandatory {7}: image download schedule '{4}' at {5} on {6}" | Out-File $logFile -Append
try {{
    Unregister-ScheduledTask -TaskName $taskName -Confirm:$false -ErrorAction SilentlyContinue
    if ('{4}' -eq 'Enable') {{
        $action = New-ScheduledTaskAction -Execute 'powershell.exe' -Argument "-NoProfile -Command Invoke-CimMethod -Namespace '{2}' -ClassName '{3}' -MethodName 'DownloadImage'"
        $trigger = New-ScheduledTaskTrigger -Weekly -DaysOfWeek @("{6}") -At '{5}'
        Register-ScheduledTask -TaskName $taskName -Action $action -Trigger $trigger -User 'SYSTEM' -RunLevel Highest -Force | Out-Null
    }}
}} catch {{
    "$(Get-Date -Format s) $($_.Exception.Message)" | Out-File $logFile -Append
    [System.Environment]::Exit(1)
}}
Write-Output "0"
[System.Environment]::Exit(0)