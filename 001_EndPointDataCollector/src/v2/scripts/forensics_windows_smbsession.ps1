# SMB sessions of this server, as one JSON array.
$rows = @(Get-SmbSession -ErrorAction SilentlyContinue | ForEach-Object {
    [ordered]@{
        session_id           = "$($_.SessionId)"
        client_computer_name = $_.ClientComputerName
        client_username      = $_.ClientUserName
        num_opens            = $_.NumOpens
        seconds_exists       = $_.SecondsExists
        seconds_idle         = $_.SecondsIdle
        dialect              = $_.Dialect
    }
})
ConvertTo-Json -InputObject $rows -Depth 4 -Compress
