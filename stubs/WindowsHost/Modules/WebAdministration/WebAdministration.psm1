# Stand-in for the WebAdministration module of IIS (see README), which only Windows has: its IIS:\Sites
# drive path, served by Get-ChildItem while the module is imported (other paths go on to the real
# Get-ChildItem). The sites come from the machine description's "iis_sites" section, with the
# properties of the IIS configuration: name, id, state, physicalPath, applicationPool, bindings.

function Get-ChildItem {
    [CmdletBinding()]
    param([Parameter(Position = 0, ValueFromPipeline)] [string[]] $Path, [string] $Filter, [switch] $Recurse, [switch] $Force, [switch] $File, [switch] $Directory, [switch] $Name)
    if ($Path -and $Path[0] -match '^IIS:\\Sites\\?$') {
        foreach ($site in @((Get-WindowsHostMachine)['iis_sites'])) {
            if ($null -ne $site) {
                [pscustomobject]@{ name = $site['name']; id = $site['id']; state = $site['state']; physicalPath = $site['physicalPath']; applicationPool = $site['applicationPool'] }
            }
        }
        return
    }
    Microsoft.PowerShell.Management\Get-ChildItem @PSBoundParameters
}
