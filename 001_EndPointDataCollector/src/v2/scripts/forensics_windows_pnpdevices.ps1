# Plug and Play devices (Win32_PnPEntity), as one JSON array.
$rows = @(Get-PnpDevice -ErrorAction SilentlyContinue | ForEach-Object {
    [ordered]@{
        instance_id   = $_.InstanceId
        friendly_name = $_.FriendlyName
        class         = $_.Class
        manufacturer  = $_.Manufacturer
        status        = $_.Status
        present       = $_.Present
        problem       = $_.Problem
    }
})
ConvertTo-Json -InputObject $rows -Depth 4 -Compress
