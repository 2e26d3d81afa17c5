# Stand-in for Windows (see README): the Microsoft Defender cmdlets, over the machine description's
# "mp_computer_status" section (what Get-MpComputerStatus shows) and "mp_preference" section (what
# Set-MpPreference set). What a cmdlet changes is written back to the description.

function Get-DefenderMachine {
    $m = Get-WindowsHostMachine
    if (-not $m.ContainsKey('mp_computer_status')) {
        throw 'Microsoft Defender is not available on this machine.'
    }
    $m
}

function Get-MpComputerStatus {
    [pscustomobject](Get-DefenderMachine).mp_computer_status
}

function Update-MpSignature {
    $m = Get-DefenderMachine
    $s = $m.mp_computer_status
    $v = [version]$s.AntivirusSignatureVersion
    $s.AntivirusSignatureVersion = "$($v.Major).$($v.Minor).$($v.Build + 1).$([Math]::Max($v.Revision, 0))"
    $s.AntivirusSignatureLastUpdated = (Get-Date).ToUniversalTime().ToString('o')
    $s.AntivirusSignatureAge = 0
    Save-WindowsHostMachine -Machine $m
}

function Start-MpScan {
    param([ValidateSet('QuickScan', 'FullScan', 'CustomScan')] [string] $ScanType = 'QuickScan')
    $m = Get-DefenderMachine
    $s = $m.mp_computer_status
    $kind = if ($ScanType -eq 'FullScan') { 'Full' } else { 'Quick' }
    $now = (Get-Date).ToUniversalTime().ToString('o')
    $s["${kind}ScanStartTime"] = $now
    $s["${kind}ScanEndTime"] = $now
    $s["${kind}ScanAge"] = 0
    $s["${kind}ScanSignatureVersion"] = $s.AntivirusSignatureVersion
    Save-WindowsHostMachine -Machine $m
}

function Set-MpPreference {
    param(
        [bool] $DisableRealtimeMonitoring,
        [bool] $DisableBehaviorMonitoring,
        [bool] $DisableIOAVProtection,
        [bool] $DisableIntrusionPreventionSystem
    )
    $m = Get-DefenderMachine
    $s = $m.mp_computer_status
    if (-not $m.ContainsKey('mp_preference')) { $m.mp_preference = @{} }
    $flags = @{
        DisableRealtimeMonitoring        = @('RealTimeProtectionEnabled', 'OnAccessProtectionEnabled')
        DisableBehaviorMonitoring        = @('BehaviorMonitorEnabled')
        DisableIOAVProtection            = @('IoavProtectionEnabled')
        DisableIntrusionPreventionSystem = @('NISEnabled')
    }
    foreach ($p in $PSBoundParameters.Keys) {
        $m.mp_preference[$p] = $PSBoundParameters[$p]
        foreach ($f in $flags[$p]) { $s[$f] = -not $PSBoundParameters[$p] }
    }
    Save-WindowsHostMachine -Machine $m
}

Export-ModuleMember -Function Get-MpComputerStatus, Update-MpSignature, Start-MpScan, Set-MpPreference
