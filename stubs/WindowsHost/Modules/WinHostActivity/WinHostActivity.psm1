# Stand-in for Windows (see README): the Windows-only cmdlets the activity and tracking jobs call,
# answering from the machine description (Get-WindowsHostMachine).

# Installed updates: the Win32_QuickFixEngineering instances, InstalledOn as a date.
function Get-HotFix {
    foreach ($fix in @(Get-CimInstance -ClassName Win32_QuickFixEngineering)) {
        if ($fix.InstalledOn) { $fix.InstalledOn = [datetime]::Parse($fix.InstalledOn, [cultureinfo]::InvariantCulture) }
        $fix
    }
}

# WMI instances of one class: the "wmi" section, namespace root\cimv2 unless given.
function Get-CimInstance {
    param([Parameter(Position = 0)] [string] $ClassName, [string] $Namespace = 'root\cimv2')
    $machine = Get-WindowsHostMachine
    $ns = @($machine['wmi'].Keys) | Where-Object { $_ -eq $Namespace } | Select-Object -First 1
    if ($null -eq $ns) { return }
    $class = @($machine['wmi'][$ns].Keys) | Where-Object { $_ -eq $ClassName } | Select-Object -First 1
    if ($null -eq $class) { return }
    foreach ($item in @($machine['wmi'][$ns][$class])) { [pscustomobject]$item }
}

function Get-WmiObject {
    param([Parameter(Position = 0)] [string] $Class, [string] $Namespace = 'root\cimv2')
    Get-CimInstance -ClassName $Class -Namespace $Namespace
}

# Plug and Play devices: the Win32_PnPEntity instances, with the names Get-PnpDevice adds.
function Get-PnpDevice {
    foreach ($device in @(Get-CimInstance -ClassName Win32_PnPEntity)) {
        $device | Add-Member -NotePropertyMembers @{ Class = $device.PNPClass; FriendlyName = $device.Name; InstanceId = $device.PNPDeviceID } -Force -PassThru
    }
}

# Volumes: the "volumes" section, [{DriveLetter, FileSystemLabel, FileSystemType, DriveType, HealthStatus, OperationalStatus, SizeRemaining, Size}].
function Get-Volume {
    foreach ($volume in @((Get-WindowsHostMachine)['volumes'])) {
        if ($null -ne $volume) { [pscustomobject]$volume }
    }
}

# Drivers of the running system: the "windows_drivers" section, [{Driver, ClassDescription, OriginalFileName, ProviderName, ...}].
function Get-WindowsDriver {
    param([switch] $Online, [switch] $All)
    foreach ($driver in @((Get-WindowsHostMachine)['windows_drivers'])) {
        if ($null -ne $driver -and ($All -or -not $driver['Inbox'])) { [pscustomobject]$driver }
    }
}
