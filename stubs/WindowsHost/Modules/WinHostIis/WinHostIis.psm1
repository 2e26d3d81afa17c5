# Stand-in for Windows (see README): the IISAdministration cmdlets the IIS jobs call, answering from
# the machine description's "iis_sites" section (Get-WindowsHostMachine): sites with name, id, state,
# physicalPath, applicationPool and bindings [ { protocol, bindingInformation, host, sslFlags } ].

function Get-IISSiteBinding {
    param([Parameter(Mandatory, Position = 0)] [string] $Name)
    $site = @((Get-WindowsHostMachine)['iis_sites']) | Where-Object { $null -ne $_ -and $_['name'] -eq $Name }
    if (-not $site) {
        Write-Error "Web site '$Name' does not exist."
        return
    }
    foreach ($binding in @($site['bindings'])) {
        if ($null -ne $binding) {
            [pscustomobject]@{ Protocol = $binding['protocol']; BindingInformation = $binding['bindingInformation']; Host = $binding['host']; SslFlags = [int]$binding['sslFlags'] }
        }
    }
}
