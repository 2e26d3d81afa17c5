# Replacement for the HardeningKitty module (see README), which can't be had here: Invoke-HardeningKitty
# checks each finding of a finding list against the machine description's registry (the Registry
# method; other methods are reported as not supported) and writes the CSV files HardeningKitty
# writes: the report (Audit, HailMary), the backup of the current values (Config -Backup), and
# HailMary sets each finding's recommended value. Values are read and written through
# Get-/Save-WindowsHostMachine.

function ConvertTo-HostKey([string] $Path) {
    $Path -replace '^HKLM:\\', 'HKEY_LOCAL_MACHINE\' -replace '^HKCU:\\', 'HKEY_CURRENT_USER\' -replace '^HKU:\\', 'HKEY_USERS\'
}

function Find-HostKey($Machine, [string] $Path) {
    $name = ConvertTo-HostKey $Path
    foreach ($k in @($Machine['registry'].Keys)) { if ($k -eq $name) { return $k } }
    $null
}

function Get-FindingValue($Machine, $Finding) {
    $key = Find-HostKey $Machine $Finding.RegistryPath
    if ($key -and $Machine['registry'][$key].ContainsKey($Finding.RegistryItem)) {
        return [string]$Machine['registry'][$key][$Finding.RegistryItem]
    }
    $Finding.DefaultValue
}

function Test-FindingValue([string] $Result, [string] $Recommended, [string] $Operator) {
    $r = 0L; $e = 0L
    $numeric = [long]::TryParse($Result, [ref]$r) -and [long]::TryParse($Recommended, [ref]$e)
    switch ($Operator) {
        '>=' { if ($numeric) { return $r -ge $e } else { return $Result -ge $Recommended } }
        '<=' { if ($numeric) { return $r -le $e } else { return $Result -le $Recommended } }
        '!=' { return $Result -ne $Recommended }
        'contains' { return $Result -like "*$Recommended*" }
        default { return $Result -eq $Recommended }
    }
}

function Invoke-HardeningKitty {
    [CmdletBinding()]
    param(
        [ValidateSet('Audit', 'Config', 'HailMary')] [string] $Mode = 'Audit',
        [switch] $Log,
        [string] $FileFindingList,
        [switch] $Report,
        [string] $ReportFile,
        [switch] $Backup,
        [string] $BackupFile,
        [switch] $SkipRestorePoint
    )
    $findings = @(Import-Csv -LiteralPath $FileFindingList -Delimiter ',')
    $machine = Get-WindowsHostMachine
    if (-not $machine.ContainsKey('registry') -or $null -eq $machine['registry']) { $machine['registry'] = @{} }
    $supported = @($findings | Where-Object { $_.Method -eq 'Registry' })
    foreach ($f in $findings | Where-Object { $_.Method -ne 'Registry' }) {
        Write-Warning "[$($f.ID)] $($f.Name): method $($f.Method) is not supported"
    }

    if ($Mode -eq 'Config' -and $Backup) {
        $supported | ForEach-Object {
            $row = $_.PSObject.Copy()
            $row.RecommendedValue = Get-FindingValue $machine $_
            $row
        } | Export-Csv -LiteralPath $BackupFile -NoTypeInformation -Delimiter ','
        return
    }

    if ($Mode -eq 'HailMary') {
        foreach ($f in $supported) {
            $key = Find-HostKey $machine $f.RegistryPath
            if (-not $key) { $key = ConvertTo-HostKey $f.RegistryPath; $machine['registry'][$key] = @{} }
            $n = 0L
            $machine['registry'][$key][$f.RegistryItem] = if ([long]::TryParse($f.RecommendedValue, [ref]$n)) { $n } else { $f.RecommendedValue }
            Write-Host "[*] $($f.ID) $($f.Name): set to $($f.RecommendedValue)"
        }
        Save-WindowsHostMachine -Machine $machine
    }

    $rows = foreach ($f in $supported) {
        $result = Get-FindingValue $machine $f
        $passed = Test-FindingValue $result $f.RecommendedValue $f.Operator
        if (-not $passed -and $f.Severity -eq 'High') { Write-Host "[!] $($f.ID) $($f.Name): $result, recommended $($f.RecommendedValue)" }
        [pscustomobject][ordered]@{
            ID = $f.ID; Category = $f.Category; Name = $f.Name
            Severity = if ($passed) { 'Passed' } else { $f.Severity }
            Result = $result; Recommended = $f.RecommendedValue
            TestResult = if ($passed) { 'Passed' } else { 'Failed' }
            SeverityFinding = $f.Severity
        }
    }
    if ($Report) { @($rows) | Export-Csv -LiteralPath $ReportFile -NoTypeInformation -Delimiter ',' }
}

Export-ModuleMember -Function Invoke-HardeningKitty
