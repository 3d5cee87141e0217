# Runs the plug-in's self-test: creates the bench save saves/KSPVE_Bench/persistent.sfs as a copy of
# an existing save of the game folder, starts the game with the self-test launch option, waits for
# GameData/KSPVE/PluginData/selftest/report.json and prints whether it passed (exit code 0 or 1).
#
#   pwsh tools/selftest.ps1 -GameDir <game folder> -GameCommand <program>, <argument>, ...
#
# GameCommand starts the game on that folder; -kspve-selftest is appended to it.
param(
    [Parameter(Mandatory = $true)] [string] $GameDir,
    [Parameter(Mandatory = $true)] [string[]] $GameCommand,
    [string] $FromSave = 'default',
    [int] $TimeoutSeconds = 1200
)
$ErrorActionPreference = 'Stop'
# pwsh -File passes dotnet,Host.dll,... as one string: split it into the program and its arguments.
$GameCommand = $GameCommand -split ','

$saves = Join-Path $GameDir 'saves'
$source = Join-Path (Join-Path $saves $FromSave) 'persistent.sfs'
if (-not (Test-Path $source)) {
    $found = Get-ChildItem $saves -Directory -ErrorAction SilentlyContinue |
        Where-Object { $_.Name -ne 'KSPVE_Bench' -and (Test-Path (Join-Path $_.FullName 'persistent.sfs')) } |
        Select-Object -First 1
    if ($null -eq $found) { Write-Error "No save with a persistent.sfs under $saves" }
    $source = Join-Path $found.FullName 'persistent.sfs'
}
$bench = Join-Path $saves 'KSPVE_Bench'
New-Item -ItemType Directory -Force -Path $bench | Out-Null
Copy-Item $source (Join-Path $bench 'persistent.sfs') -Force
Write-Host "Bench save created from $source"

$report = Join-Path $GameDir 'GameData/KSPVE/PluginData/selftest/report.json'
Remove-Item $report -ErrorAction SilentlyContinue

$arguments = @($GameCommand | Select-Object -Skip 1) + '-kspve-selftest'
$game = Start-Process -FilePath $GameCommand[0] -ArgumentList $arguments -PassThru -NoNewWindow
if (-not $game.WaitForExit($TimeoutSeconds * 1000)) {
    $game.Kill()
    Write-Host "Self-test: the game did not quit within $TimeoutSeconds s"
    exit 1
}
if (-not (Test-Path $report)) {
    Write-Host "Self-test: no report at $report"
    exit 1
}
$result = Get-Content $report -Raw | ConvertFrom-Json
if ($result.passed) {
    Write-Host "Self-test passed ($report)"
    exit 0
}
Write-Host "Self-test FAILED ($report)"
foreach ($failure in $result.failures) { Write-Host "  failure: $failure" }
foreach ($kspveError in $result.kspveErrors) { Write-Host "  error: $kspveError" }
exit 1
