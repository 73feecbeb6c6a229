# Installs or removes the Divine Shard graphics build (ReShade) in a Gothic II client.
# Run by the launcher from the folder it extracts: payload/ holds the settings and effect files,
# runtime/ the runtime DLL and runtime-manifest.json. Any failure goes to standard error with a
# non-zero exit code.
param(
    [Parameter(Mandatory = $true)][string]$GameDirectory,
    [switch]$Uninstall,
    [switch]$NonInteractive
)
$ErrorActionPreference = 'Stop'

# Hashes of earlier builds that may stand as System/dxgi.dll: the previous runtime and the shim
# that loaded System/DivineReShade.dll.
$LegacyHashes = @('538998f66c0197adcdeadfe8e5ea19dd6ca3253e40399476d291f385ce518b88', '423bc6ac70fbc72ba0185feb75d46c9a9340f51c9db8e420b189abd5eac32048')

function Get-Sha256([string]$Path) { (Get-FileHash -LiteralPath $Path -Algorithm SHA256).Hash.ToLowerInvariant() }

function Test-SameFile([string]$A, [string]$B) {
    (Get-Item -LiteralPath $A).Length -eq (Get-Item -LiteralPath $B).Length -and (Get-Sha256 $A) -eq (Get-Sha256 $B)
}

try {
    $payload = (Get-Item -LiteralPath (Join-Path $PSScriptRoot 'payload')).FullName
    $runtime = Join-Path $PSScriptRoot 'runtime'
    $system = Join-Path $GameDirectory 'System'
    if (-not (Test-Path -LiteralPath (Join-Path $system 'Gothic2.exe')) -and -not (Test-Path -LiteralPath (Join-Path $system 'Gothic.exe'))) {
        throw "Gothic II was not found in $GameDirectory."
    }
    $manifest = Get-Content -LiteralPath (Join-Path $runtime 'runtime-manifest.json') -Raw | ConvertFrom-Json
    $runtimeDll = Join-Path $runtime 'ReShade32.dll'
    if ((Get-Item -LiteralPath $runtimeDll).Length -ne $manifest.Size -or (Get-Sha256 $runtimeDll) -ne $manifest.Sha256.ToLowerInvariant()) {
        throw 'The runtime does not match its manifest.'
    }
    $dxgi = Join-Path $system 'dxgi.dll'
    $known = @($manifest.Sha256.ToLowerInvariant()) + $LegacyHashes
    if (Test-Path -LiteralPath (Join-Path $system 'd3d11.dll')) { throw 'System/d3d11.dll belongs to another graphics mod.' }
    if ((Test-Path -LiteralPath $dxgi) -and ($known -notcontains (Get-Sha256 $dxgi))) { throw 'System/dxgi.dll is not a Divine Shard runtime.' }
    $files = Get-ChildItem -LiteralPath $payload -Recurse -File

    if ($Uninstall) {
        if (Test-Path -LiteralPath $dxgi) { Remove-Item -LiteralPath $dxgi -Force }
        $legacy = Join-Path $system 'DivineReShade.dll'
        if (Test-Path -LiteralPath $legacy) { Remove-Item -LiteralPath $legacy -Force }
        $kept = @()
        foreach ($file in $files) {
            $target = Join-Path $system $file.FullName.Substring($payload.Length + 1)
            if (-not (Test-Path -LiteralPath $target)) { continue }
            # A settings file the player changed is left in place.
            if ($file.Extension -eq '.ini' -and -not (Test-SameFile $file.FullName $target)) { $kept += $file.Name; continue }
            Remove-Item -LiteralPath $target -Force
        }
        $presets = Join-Path $system 'presets'
        if ((Test-Path -LiteralPath $presets) -and -not (Get-ChildItem -LiteralPath $presets)) { Remove-Item -LiteralPath $presets -Force }
        if ($kept.Count -gt 0) { Write-Output ('Modified settings preserved: ' + ($kept -join ', ')) }
        Write-Output 'Standard graphics restored.'
    } else {
        Copy-Item -LiteralPath $runtimeDll -Destination $dxgi -Force
        foreach ($file in $files) {
            $target = Join-Path $system $file.FullName.Substring($payload.Length + 1)
            # Settings already present, such as ones kept by an earlier uninstall, are not overwritten.
            if ($file.Extension -eq '.ini' -and (Test-Path -LiteralPath $target)) { continue }
            New-Item -ItemType Directory -Force -Path (Split-Path -Parent $target) | Out-Null
            Copy-Item -LiteralPath $file.FullName -Destination $target -Force
        }
        Write-Output ('Installed ' + $manifest.Label + ' ' + $manifest.Version + '.')
    }
    exit 0
} catch {
    [Console]::Error.WriteLine($_.Exception.Message)
    exit 1
}
