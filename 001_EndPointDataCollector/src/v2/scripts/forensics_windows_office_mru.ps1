# Office MRU lists: the File MRU and Place MRU values ("Item N") of each user's Office
# applications, read from the users' loaded hives with reg.exe, as one JSON array.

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

$rows = @()
foreach ($userKey in @(& reg query HKU 2>$null) -match '^HKEY_USERS\\S-1-5-21-[\d-]+$') {
    $sid = $userKey.Split('\')[-1]
    $keys = Read-Reg "$userKey\Software\Microsoft\Office", '/s'
    foreach ($key in $keys.Keys) {
        if ($key -notmatch '\\Office\\([\d.]+)\\([^\\]+)\\(?:User MRU\\[^\\]+\\)?(File|Place) MRU$') { continue }
        $version = $Matches[1]; $application = $Matches[2]; $type = $Matches[3]
        foreach ($name in $keys[$key].Keys) {
            if ($name -notmatch '^Item \d+$') { continue }
            # [F<flags>][T<FILETIME in hex>][O<flags>]*<path>
            if ($keys[$key][$name] -notmatch '^(?:\[F[0-9A-Fa-f]+\])?(?:\[T([0-9A-Fa-f]+)\])?(?:\[O[0-9A-Fa-f]+\])?\*(.+)$') { continue }
            $rows += [ordered]@{
                user_sid       = $sid
                office_version = $version
                application    = $application
                mru_type       = $type
                item_name      = $name
                path           = $Matches[2]
                last_opened    = if ($Matches[1]) { [DateTime]::FromFileTimeUtc([Convert]::ToInt64($Matches[1], 16)).ToString('o') } else { $null }
                registry_key   = $key
            }
        }
    }
}
ConvertTo-Json -InputObject $rows -Depth 4 -Compress
