# ARP cache: the IP neighbours of every interface, as one JSON array.
$rows = @(Get-NetNeighbor -ErrorAction SilentlyContinue | ForEach-Object {
    [ordered]@{
        if_index           = $_.ifIndex
        interface_alias    = $_.InterfaceAlias
        address_family     = "$($_.AddressFamily)"
        ip_address         = $_.IPAddress
        link_layer_address = $_.LinkLayerAddress
        state              = "$($_.State)"
        policy_store       = $_.PolicyStore
    }
})
ConvertTo-Json -InputObject $rows -Depth 4 -Compress
