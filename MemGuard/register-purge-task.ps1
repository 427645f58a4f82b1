# Installs MemGuard's scheduled cache cleanup (Windows only; MemGuard starts it elevated): copies the
# MemGuard.exe beside this script, or one folder below it, to C:\ProgramData\CynoRen\MemGuard, leaves that
# folder chain to SYSTEM and Administrators, turns purging on in the copy's memguard.ini and registers the
# task \CynoRen\MemGuard\Purge, which runs the copy with "/purge --auto" every 5 minutes as SYSTEM.
$ErrorActionPreference = 'Stop'
$source = Join-Path $PSScriptRoot 'MemGuard.exe'
if (-not (Test-Path -LiteralPath $source)) { $source = @(Get-ChildItem -Path (Join-Path $PSScriptRoot '*\MemGuard.exe'))[0].FullName }
$parent = 'C:\ProgramData\CynoRen'
$target = Join-Path $parent 'MemGuard'
$copy = Join-Path $target 'MemGuard.exe'
$ini = Join-Path $target 'memguard.ini'
New-Item -ItemType Directory -Force -Path $target | Out-Null

# Owned by Administrators; full control for SYSTEM and Administrators, read and run for Users; nothing
# inherited from ProgramData, where users may create and write files.
$rules = '(A;{0};FA;;;SY)(A;{0};FA;;;BA)(A;{0};0x1200a9;;;BU)'
foreach ($dir in $parent, $target) {
    $acl = New-Object System.Security.AccessControl.DirectorySecurity
    $acl.SetSecurityDescriptorSddlForm('O:BAD:P' + ($rules -f 'OICI'), 'Owner, Access')
    [System.IO.Directory]::SetAccessControl($dir, $acl)
}
Copy-Item -LiteralPath $source -Destination $copy -Force
# /purge --auto does nothing (exit code 3) until PurgeEnabled=1; the copy's other settings stay.
$settings = @(if (Test-Path -LiteralPath $ini) { Get-Content -LiteralPath $ini -Encoding UTF8 | Where-Object { $_ -notmatch '^\s*PurgeEnabled\s*=' } })
Set-Content -LiteralPath $ini -Value ($settings + 'PurgeEnabled=1') -Encoding UTF8
foreach ($file in $copy, $ini) {
    $acl = New-Object System.Security.AccessControl.FileSecurity
    $acl.SetSecurityDescriptorSddlForm('O:BAD:P' + ($rules -f ''), 'Owner, Access')
    [System.IO.File]::SetAccessControl($file, $acl)
}

# SYSTEM is an administrator and holds SeProfileSingleProcessPrivilege, which the purge needs.
$action = New-ScheduledTaskAction -Execute $copy -Argument '/purge --auto'
$trigger = New-ScheduledTaskTrigger -Once -At (Get-Date) -RepetitionInterval (New-TimeSpan -Minutes 5)
$principal = New-ScheduledTaskPrincipal -UserId 'SYSTEM' -LogonType ServiceAccount -RunLevel Highest
Register-ScheduledTask -TaskPath '\CynoRen\MemGuard\' -TaskName 'Purge' -Action $action -Trigger $trigger -Principal $principal -Force | Out-Null
