# The .pf files of the Prefetch folder: one per program run, named <EXECUTABLE>-<path hash>.pf;
# created at the first run, written at the last. As one JSON array.
$folder = Join-Path $env:windir 'Prefetch'
$rows = @(Get-ChildItem -LiteralPath $folder -Filter '*.pf' -File -ErrorAction SilentlyContinue | ForEach-Object {
    $i = $_.BaseName.LastIndexOf('-')
    [ordered]@{
        file_name        = $_.Name
        path             = $_.FullName
        executable       = if ($i -gt 0) { $_.BaseName.Substring(0, $i) } else { $_.BaseName }
        prefetch_hash    = if ($i -gt 0) { $_.BaseName.Substring($i + 1) } else { $null }
        size             = $_.Length
        creation_time    = $_.CreationTimeUtc.ToString('o')
        last_write_time  = $_.LastWriteTimeUtc.ToString('o')
        last_access_time = $_.LastAccessTimeUtc.ToString('o')
    }
})
ConvertTo-Json -InputObject $rows -Depth 4 -Compress
