# Stand-in for Windows (see README): the Windows-only cmdlets the activity and tracking jobs call,
# answering from the machine description (Get-WindowsHostMachine).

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
