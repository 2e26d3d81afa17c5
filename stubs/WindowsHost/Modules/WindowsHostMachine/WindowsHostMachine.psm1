# Stand-in for Windows (see README): the machine description, for the stand-in cmdlets of the other
# modules here. Its path is in WINDOWS_HOST_MACHINE; what a cmdlet changes is written back.

function Get-WindowsHostMachine {
    Get-Content -Raw -LiteralPath $env:WINDOWS_HOST_MACHINE | ConvertFrom-Json -AsHashtable
}

function Save-WindowsHostMachine {
    param([Parameter(Mandatory)] [hashtable] $Machine)
    $Machine | ConvertTo-Json -Depth 100 | Set-Content -LiteralPath $env:WINDOWS_HOST_MACHINE
}
