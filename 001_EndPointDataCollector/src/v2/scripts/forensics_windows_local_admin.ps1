# Members of the local Administrators group (by its well-known SID), as one JSON array.
$rows = @(Get-LocalGroupMember -SID 'S-1-5-32-544' -ErrorAction SilentlyContinue | ForEach-Object {
    [ordered]@{
        username         = $_.Name
        object_class     = $_.ObjectClass
        principal_source = "$($_.PrincipalSource)"
        member_sid       = "$($_.SID)"
    }
})
ConvertTo-Json -InputObject $rows -Depth 4 -Compress
