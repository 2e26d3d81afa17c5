# DNS client cache records, as one JSON array.
$types = @{ 1 = 'A'; 2 = 'NS'; 5 = 'CNAME'; 6 = 'SOA'; 12 = 'PTR'; 15 = 'MX'; 16 = 'TXT'; 28 = 'AAAA'; 33 = 'SRV' }
$sections = @{ 1 = 'Answer'; 2 = 'Authority'; 3 = 'Additional' }
$rows = @(Get-DnsClientCache -ErrorAction SilentlyContinue | ForEach-Object {
    [ordered]@{
        entry        = $_.Entry
        record_name  = $_.Name
        record_type  = if ($types.ContainsKey([int]$_.Type)) { $types[[int]$_.Type] } else { "$($_.Type)" }
        status       = if ([int]$_.Status -eq 0) { 'Success' } else { "$($_.Status)" }
        section      = if ($sections.ContainsKey([int]$_.Section)) { $sections[[int]$_.Section] } else { "$($_.Section)" }
        time_to_live = $_.TimeToLive
        data_length  = $_.DataLength
        data         = $_.Data
    }
})
ConvertTo-Json -InputObject $rows -Depth 4 -Compress
