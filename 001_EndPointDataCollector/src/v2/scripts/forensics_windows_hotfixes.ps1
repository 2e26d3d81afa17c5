# Installed updates (Win32_QuickFixEngineering), as one JSON array.
$rows = @(Get-HotFix -ErrorAction SilentlyContinue | ForEach-Object {
    [ordered]@{
        hotfix_id    = $_.HotFixID
        description  = $_.Description
        installed_by = $_.InstalledBy
        installed_on = if ($_.InstalledOn) { $_.InstalledOn.ToString('yyyy-MM-dd') } else { $null }
        caption      = $_.Caption
    }
})
ConvertTo-Json -InputObject $rows -Depth 4 -Compress
