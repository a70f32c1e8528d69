# Installs a staged host update after Revit has exited. HostUpdater.LaunchApplierIfPending writes
# this script out and starts it with Revit's process id, the staging folder, the Addins target,
# the version, the log file, a backup folder and pending.json. Only a complete copy removes the
# staging folder and pending.json; on failure the backup is put back and pending.json stays, so
# the next exit of Revit tries again. Windows PowerShell 5.1 syntax.
param(
    [int]$RevitPid,
    [string]$Staging,
    [string]$Target,
    [string]$Version,
    [string]$Log,
    [string]$Backup,
    [string]$Pending
)
$ErrorActionPreference = 'Stop'

function Write-Log([string]$text) {
    $dir = Split-Path -Parent $Log
    if ($dir -and -not (Test-Path -LiteralPath $dir)) { New-Item -ItemType Directory -Path $dir -Force | Out-Null }
    Add-Content -LiteralPath $Log -Value ("[{0}] {1}" -f (Get-Date -Format 'yyyy-MM-dd HH:mm:ss'), $text) -Encoding UTF8
}

# What the package holds and the install replaces, the manifest first.
$items = @('GALRANO.addin', 'GALRANO')

Write-Log "宿主 v$Version：等待 Revit（进程 $RevitPid）退出…"
while (Get-Process -Id $RevitPid -ErrorAction SilentlyContinue) { Start-Sleep -Milliseconds 500 }

$copying = $false
try {
    if (Test-Path -LiteralPath $Backup) { Remove-Item -LiteralPath $Backup -Recurse -Force }
    New-Item -ItemType Directory -Path $Backup -Force | Out-Null
    foreach ($name in $items) {
        $old = Join-Path $Target $name
        if (Test-Path -LiteralPath $old) { Copy-Item -LiteralPath $old -Destination $Backup -Recurse -Force }
    }
    Write-Log "已备份到 $Backup"
    $copying = $true
    foreach ($name in $items) {
        Copy-Item -LiteralPath (Join-Path $Staging $name) -Destination $Target -Recurse -Force
    }
    Write-Log "已复制到 $Target"
}
catch {
    Write-Log ("安装失败：" + $_.Exception.Message)
    # The target is untouched until the copy begins, so only from then on is the backup put back.
    if ($copying) {
        try {
            foreach ($old in Get-ChildItem -LiteralPath $Backup) {
                $dest = Join-Path $Target $old.Name
                if (Test-Path -LiteralPath $dest) { Remove-Item -LiteralPath $dest -Recurse -Force }
                Copy-Item -LiteralPath $old.FullName -Destination $Target -Recurse -Force
            }
            Write-Log "已还原备份。"
        }
        catch { Write-Log ("还原失败：" + $_.Exception.Message) }
    }
    Write-Log "保留 pending.json，下次退出 Revit 时重试。"
    exit 1
}

Remove-Item -LiteralPath $Staging -Recurse -Force
Remove-Item -LiteralPath $Pending -Force
Write-Log "宿主 v$Version 安装完成。"
exit 0
