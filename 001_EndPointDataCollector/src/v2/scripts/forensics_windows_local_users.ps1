# Local user accounts, as one JSON array.
$computer = [Environment]::MachineName
$rows = @(Get-LocalUser -ErrorAction SilentlyContinue | ForEach-Object {
    [ordered]@{
        name              = $_.Name
        full_name         = $_.FullName
        caption           = "$computer\$($_.Name)"
        domain            = $computer
        sid               = "$($_.SID)"
        disabled          = -not $_.Enabled
        description       = $_.Description
        password_required = $_.PasswordRequired
        password_set_date = if ($_.PasswordLastSet) { $_.PasswordLastSet.ToUniversalTime().ToString('o') } else { $null }
        last_logon        = if ($_.LastLogon) { $_.LastLogon.ToUniversalTime().ToString('o') } else { $null }
    }
})
ConvertTo-Json -InputObject $rows -Depth 4 -Compress
