# Removes MultiScreen: what MultiScreen-Setup.exe installed into this folder, its links and its "Apps" entry.
$dir = $PSScriptRoot
Get-Process MultiScreen, MultiScreenServer -ErrorAction SilentlyContinue |
    Where-Object { $_.Path -like "$dir\*" } | Stop-Process -Force
Remove-Item "$([Environment]::GetFolderPath('DesktopDirectory'))\MultiScreen.lnk" -ErrorAction SilentlyContinue
Remove-Item "$([Environment]::GetFolderPath('Programs'))\MultiScreen" -Recurse -ErrorAction SilentlyContinue
Remove-Item "$([Environment]::GetFolderPath('Startup'))\MultiScreen Server.lnk" -ErrorAction SilentlyContinue
Remove-Item "HKCU:\Software\Microsoft\Windows\CurrentVersion\Uninstall\MultiScreen" -Recurse -ErrorAction SilentlyContinue
Set-Location $env:TEMP
Remove-Item $dir -Recurse -Force
