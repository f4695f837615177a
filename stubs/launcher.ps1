# Stand-in for the client package's launch script, which starts the game with Java (the game is not
# rebuilt here): it records the launch it stands for on its output and in launcher.log beside it.
param(
    [string]$Player,
    [string]$Memory,
    [int]$Width,
    [int]$Height,
    [switch]$Fullscreen,
    [string]$PremiumUuid,
    [string]$PremiumToken,
    [string]$PremiumXuid
)
if ($Fullscreen) { $window = 'fullscreen' } elseif ($Width -gt 0) { $window = "${Width}x$Height" } else { $window = 'game setting' }
$premium = if ($PremiumUuid) { 'yes' } else { 'no' }
$line = "launch player=$Player memory=$Memory window=$window premium=$premium"
$line
Add-Content -Path (Join-Path $PSScriptRoot 'launcher.log') -Value $line
exit 0
