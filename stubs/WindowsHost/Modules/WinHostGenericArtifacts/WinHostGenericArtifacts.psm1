# Stand-in for Windows (see README): the Windows-only commands the generic-artifacts scripts call,
# answering from the machine description (Get-WindowsHostMachine). Objects that only these
# commands give live in sections named after their noun ("net_neighbors", "smb_sessions",
# "local_users", "local_group_members" (each member with its group's "Group" name and "GroupSID"),
# "dns_client_cache"); Get-HotFix and Get-PnpDevice read the
# WMI classes they wrap (root\CIMV2 Win32_QuickFixEngineering, Win32_PnPEntity). Dates in the
# description are ISO strings and come out as [datetime], as on Windows.

function ConvertTo-WinHostObject {
    param($Item, [string[]] $DateProperties = @())
    $o = [ordered]@{}
    foreach ($k in $Item.Keys) {
        $v = $Item[$k]
        if ($k -in $DateProperties -and $v) { $v = [datetime]::Parse($v, [cultureinfo]::InvariantCulture, 'RoundtripKind') }
        $o[$k] = $v
    }
    [pscustomobject]$o
}

function Get-WinHostSection([string] $Name) {
    $m = Get-WindowsHostMachine
    if ($m.ContainsKey($Name)) { @($m[$Name]) } else { @() }
}

function Get-WinHostWmiClass([string] $Class) {
    $m = Get-WindowsHostMachine
    # Namespace and class names are matched in any case, as WMI does.
    $ns = @($m['wmi'].Keys) | Where-Object { $_ -eq 'root\CIMV2' } | Select-Object -First 1
    $cls = if ($ns) { @($m['wmi'][$ns].Keys) | Where-Object { $_ -eq $Class } | Select-Object -First 1 }
    if ($cls) { @($m['wmi'][$ns][$cls]) } else { @() }
}

function Get-NetNeighbor {
    [CmdletBinding()]
    param([string[]] $IPAddress, [uint32[]] $InterfaceIndex, [string[]] $AddressFamily, [string[]] $State)
    Get-WinHostSection 'net_neighbors' | Where-Object {
        (-not $IPAddress -or $_.IPAddress -in $IPAddress) -and
        (-not $InterfaceIndex -or $_.ifIndex -in $InterfaceIndex) -and
        (-not $AddressFamily -or $_.AddressFamily -in $AddressFamily) -and
        (-not $State -or $_.State -in $State)
    } | ForEach-Object { ConvertTo-WinHostObject $_ }
}

function Get-SmbSession {
    [CmdletBinding()]
    param([string[]] $ClientComputerName, [string[]] $ClientUserName)
    Get-WinHostSection 'smb_sessions' | Where-Object {
        (-not $ClientComputerName -or $_.ClientComputerName -in $ClientComputerName) -and
        (-not $ClientUserName -or $_.ClientUserName -in $ClientUserName)
    } | ForEach-Object { ConvertTo-WinHostObject $_ }
}

function Get-LocalUser {
    [CmdletBinding()]
    param([Parameter(Position = 0)] [string[]] $Name, [string[]] $SID)
    $users = @(Get-WinHostSection 'local_users' | Where-Object {
        (-not $Name -or $_.Name -in $Name) -and (-not $SID -or $_.SID -in $SID)
    })
    if ($Name -and $users.Count -eq 0) { Write-Error "User $Name was not found." -Category ObjectNotFound; return }
    $users | ForEach-Object { ConvertTo-WinHostObject $_ -DateProperties 'PasswordLastSet', 'LastLogon', 'AccountExpires', 'PasswordChangeableDate', 'PasswordExpires' }
}

function Get-LocalGroupMember {
    [CmdletBinding(DefaultParameterSetName = 'Group')]
    param([Parameter(ParameterSetName = 'Group', Position = 0)] [string] $Group, [Parameter(ParameterSetName = 'SID')] [string] $SID)
    Get-WinHostSection 'local_group_members' | Where-Object {
        if ($PSCmdlet.ParameterSetName -eq 'SID') { $_.GroupSID -eq $SID } else { $_.Group -eq $Group }
    } | ForEach-Object { ConvertTo-WinHostObject $_ }
}

function Get-HotFix {
    [CmdletBinding()]
    param([Parameter(Position = 0)] [string[]] $Id, [string[]] $Description)
    Get-WinHostWmiClass 'Win32_QuickFixEngineering' | Where-Object {
        (-not $Id -or $_.HotFixID -in $Id) -and (-not $Description -or $_.Description -in $Description)
    } | ForEach-Object {
        $o = ConvertTo-WinHostObject $_
        # Get-HotFix turns the class's InstalledOn text into a date.
        if ($o.InstalledOn) { $o.InstalledOn = [datetime]::Parse($o.InstalledOn, [cultureinfo]::InvariantCulture) }
        $o
    }
}

function Get-DnsClientCache {
    [CmdletBinding()]
    param([string[]] $Entry, [string[]] $Name)
    Get-WinHostSection 'dns_client_cache' | Where-Object {
        (-not $Entry -or $_.Entry -in $Entry) -and (-not $Name -or $_.Name -in $Name)
    } | ForEach-Object { ConvertTo-WinHostObject $_ }
}

function Get-PnpDevice {
    [CmdletBinding()]
    param([string[]] $InstanceId, [string[]] $Class, [switch] $PresentOnly)
    Get-WinHostWmiClass 'Win32_PnPEntity' | ForEach-Object {
        # The CIM instance with the aliases Get-PnpDevice adds.
        $o = ConvertTo-WinHostObject $_
        $o | Add-Member -NotePropertyMembers @{ Class = $_.PNPClass; FriendlyName = $_.Name; InstanceId = $_.DeviceID; Problem = $_.ConfigManagerErrorCode }
        $o
    } | Where-Object {
        (-not $InstanceId -or $_.InstanceId -in $InstanceId) -and (-not $Class -or $_.Class -in $Class) -and (-not $PresentOnly -or $_.Present)
    }
}

Export-ModuleMember -Function Get-NetNeighbor, Get-SmbSession, Get-LocalUser, Get-LocalGroupMember, Get-HotFix, Get-DnsClientCache, Get-PnpDevice
