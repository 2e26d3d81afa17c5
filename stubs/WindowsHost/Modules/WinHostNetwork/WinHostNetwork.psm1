# Stand-in for Windows (see README): the route cmdlets of NetTCPIP (New-NetRoute, Remove-NetRoute)
# over the machine description's "net_routes" section, Unregister-ScheduledTask over
# "scheduled_tasks" and Get-Service over "services". What they change is written back.

function New-NetRoute {
    [CmdletBinding(SupportsShouldProcess)]
    param(
        [Parameter(Mandatory)] [string] $DestinationPrefix,
        [Parameter(Mandatory)] [uint32] $InterfaceIndex,
        [string] $AddressFamily = 'IPv4',
        [string] $NextHop = '0.0.0.0',
        [uint32] $RouteMetric = 0,
        [string] $PolicyStore
    )
    $m = Get-WindowsHostMachine
    $routes = @(@($m['net_routes']) | Where-Object { $_ })
    if ($routes | Where-Object { $_['DestinationPrefix'] -eq $DestinationPrefix -and $_['InterfaceIndex'] -eq $InterfaceIndex -and $_['NextHop'] -eq $NextHop }) {
        Write-Error "Instance MSFT_NetRoute already exists"
        return
    }
    $route = [ordered]@{ DestinationPrefix = $DestinationPrefix; InterfaceIndex = $InterfaceIndex; NextHop = $NextHop; RouteMetric = $RouteMetric; AddressFamily = $AddressFamily }
    $m['net_routes'] = [object[]]($routes + $route)
    Save-WindowsHostMachine -Machine $m
    [pscustomobject]$route
}

function Remove-NetRoute {
    [CmdletBinding(SupportsShouldProcess)]
    param([string] $DestinationPrefix, [string] $AddressFamily, [Nullable[uint32]] $InterfaceIndex, [string] $NextHop, [string] $PolicyStore)
    $m = Get-WindowsHostMachine
    $routes = @(@($m['net_routes']) | Where-Object { $_ })
    $match = { ($_['DestinationPrefix'] -eq $DestinationPrefix) -and ($null -eq $InterfaceIndex -or $_['InterfaceIndex'] -eq $InterfaceIndex) -and (-not $NextHop -or $_['NextHop'] -eq $NextHop) }
    $kept = @($routes | Where-Object { -not (& $match) })
    if ($kept.Count -eq $routes.Count) {
        Write-Error "No MSFT_NetRoute objects found with property 'DestinationPrefix' equal to '$DestinationPrefix'."
        return
    }
    $m['net_routes'] = [object[]]$kept
    Save-WindowsHostMachine -Machine $m
}

function Unregister-ScheduledTask {
    [CmdletBinding(SupportsShouldProcess)]
    param([Parameter(Mandatory)] [string] $TaskName, [string] $TaskPath)
    $m = Get-WindowsHostMachine
    $tasks = @(@($m['scheduled_tasks']) | Where-Object { $_ })
    $kept = @($tasks | Where-Object { -not ($_['TaskName'] -eq $TaskName -and (-not $TaskPath -or $_['TaskPath'] -eq $TaskPath)) })
    if ($kept.Count -eq $tasks.Count) {
        Write-Error "No MSFT_ScheduledTask objects found with property 'TaskName' equal to '$TaskName'."
        return
    }
    $m['scheduled_tasks'] = [object[]]$kept
    Save-WindowsHostMachine -Machine $m
}

function Get-Service {
    [CmdletBinding()]
    param([Parameter(Position = 0)] [string[]] $Name = '*')
    $services = @(@((Get-WindowsHostMachine)['services']) | Where-Object { $_ })
    foreach ($n in $Name) {
        $found = @($services | Where-Object { $_['name'] -like $n })
        if ($found.Count -eq 0 -and -not [WildcardPattern]::ContainsWildcardCharacters($n)) {
            Write-Error "Cannot find any service with service name '$n'."
        }
        $found | ForEach-Object { [pscustomobject]@{ Name = $_['name']; DisplayName = $_['display_name']; Status = $_['status'] } }
    }
}
