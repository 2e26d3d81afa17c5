# Amcache: the application file entries (Root\InventoryApplicationFile) of Amcache.hve, loaded
# with reg.exe under a temporary key and unloaded again, as one JSON array.

# "reg query" output as key path -> @{ value name -> data text }.
function Read-Reg([string[]] $Arguments) {
    $keys = [ordered]@{}
    $key = $null
    foreach ($line in (& reg query @Arguments 2>$null)) {
        if ($line -match '^HKEY_') { $key = $line.Trim(); $keys[$key] = [ordered]@{} }
        elseif ($key -and $line -match '^ {4}(.+?) {4}(REG_[A-Z_]+)(?: {4}(.*))?$') { $keys[$key][$Matches[1]] = $Matches[3] }
    }
    $keys
}

$hive = Join-Path $env:windir 'AppCompat\Programs\Amcache.hve'
$mount = 'HKLM\AmcacheForensics'
& reg load $mount $hive 2>&1 | Out-Null
try {
    $keys = Read-Reg "$mount\Root\InventoryApplicationFile", '/s'
}
finally {
    & reg unload $mount 2>&1 | Out-Null
}
$rows = @()
foreach ($key in $keys.Keys) {
    $v = $keys[$key]
    if (-not $v['LowerCaseLongPath']) { continue }
    $rows += [ordered]@{
        program_id       = $v['ProgramId']
        # FileId is the file's SHA-1 behind four zeros.
        file_id          = if ($v['FileId'] -and $v['FileId'].Length -eq 44) { $v['FileId'].Substring(4) } else { $v['FileId'] }
        path             = $v['LowerCaseLongPath']
        name             = $v['Name']
        publisher        = $v['Publisher']
        version          = $v['Version']
        bin_file_version = $v['BinFileVersion']
        product_name     = $v['ProductName']
        product_version  = $v['ProductVersion']
        link_date        = $v['LinkDate']
        size             = if ($v['Size']) { [Convert]::ToInt64($v['Size'].Substring(2), 16) } else { $null }
        is_os_component  = $v['IsOsComponent'] -eq '0x1'
    }
}
ConvertTo-Json -InputObject $rows -Depth 4 -Compress
