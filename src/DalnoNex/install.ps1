# Creates the Start-menu and desktop shortcuts for Cosmos and registers dalnonex:// links for the
# current user: what the program's «install» button does, for when it could not.
$ErrorActionPreference = 'Stop'
$program = Join-Path $PSScriptRoot 'DalnoNex.exe'
$shell = New-Object -ComObject WScript.Shell
foreach ($folder in @([Environment]::GetFolderPath('Programs'), [Environment]::GetFolderPath('DesktopDirectory'))) {
    $link = $shell.CreateShortcut((Join-Path $folder 'Cosmos.lnk'))
    $link.TargetPath = $program
    $link.WorkingDirectory = $PSScriptRoot
    $link.Save()
}
$key = 'HKCU:\Software\Classes\dalnonex'
New-Item -Path "$key\shell\open\command" -Force | Out-Null
Set-ItemProperty -Path $key -Name '(default)' -Value 'URL:Cosmos'
Set-ItemProperty -Path $key -Name 'URL Protocol' -Value ''
Set-ItemProperty -Path "$key\shell\open\command" -Name '(default)' -Value "`"$program`" `"%1`""
Write-Host 'Ярлыки созданы. Ссылки dalnonex:// теперь открываются в Cosmos.'
