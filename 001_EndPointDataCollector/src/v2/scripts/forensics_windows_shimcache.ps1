# Shimcache: the entries of the AppCompatCache value (Windows 10 and later layout: a header whose
# first DWORD is its size, then "10ts" entries: signature, unknown, entry size, path length, UTF-16
# path, last-modified FILETIME, data size, data), read with reg.exe, as one JSON array.

$rows = @()
$line = @(& reg query 'HKLM\SYSTEM\CurrentControlSet\Control\Session Manager\AppCompatCache' /v AppCompatCache 2>$null) -match '^ {4}AppCompatCache {4}REG_BINARY {4}'
$hex = if ($line) { ($line[0] -split ' {4}')[-1].Trim() }
if ($hex) {
    $bytes = [byte[]]::new($hex.Length / 2)
    for ($i = 0; $i -lt $bytes.Length; $i++) { $bytes[$i] = [Convert]::ToByte($hex.Substring($i * 2, 2), 16) }
    $offset = [BitConverter]::ToInt32($bytes, 0)
    $position = 0
    while ($offset + 14 -le $bytes.Length -and [Text.Encoding]::ASCII.GetString($bytes, $offset, 4) -eq '10ts') {
        $size = [BitConverter]::ToInt32($bytes, $offset + 8)
        $p = $offset + 12
        $pathLength = [BitConverter]::ToUInt16($bytes, $p)
        $path = [Text.Encoding]::Unicode.GetString($bytes, $p + 2, $pathLength)
        $fileTime = [BitConverter]::ToInt64($bytes, $p + 2 + $pathLength)
        $rows += [ordered]@{
            position      = $position
            path          = $path
            last_modified = if ($fileTime -gt 0) { [DateTime]::FromFileTimeUtc($fileTime).ToString('o') } else { $null }
        }
        $position++
        $offset += 12 + $size
    }
}
ConvertTo-Json -InputObject $rows -Depth 4 -Compress
