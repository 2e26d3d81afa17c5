# Stand-in for Windows (see README): the Windows-only cmdlets the inventory jobs call, answering
# from the machine description (Get-WindowsHostMachine): "smb_shares", "smb_share_access",
# "bit_locker_volumes", each a list of objects with the properties the cmdlet outputs.

function Get-SmbShare {
    param([string[]] $Name)
    foreach ($share in @((Get-WindowsHostMachine)['smb_shares'])) {
        if ($null -ne $share -and (-not $Name -or $Name -contains $share['Name'])) { [pscustomobject]$share }
    }
}

function Get-SmbShareAccess {
    param([Parameter(Mandatory)] [string[]] $Name)
    $shares = @((Get-WindowsHostMachine)['smb_shares'] | Where-Object { $null -ne $_ } | ForEach-Object { $_['Name'] })
    foreach ($n in $Name) {
        if ($shares -notcontains $n) {
            Write-Error -Message "No MSFT_SmbShare objects found with property 'Name' equal to '$n'." -Category ObjectNotFound
        }
    }
    foreach ($access in @((Get-WindowsHostMachine)['smb_share_access'])) {
        if ($null -ne $access -and $Name -contains $access['Name']) { [pscustomobject]$access }
    }
}

function Get-BitLockerVolume {
    param([string[]] $MountPoint)
    foreach ($volume in @((Get-WindowsHostMachine)['bit_locker_volumes'])) {
        if ($null -ne $volume -and (-not $MountPoint -or $MountPoint -contains $volume['MountPoint'])) {
            $v = [pscustomobject]$volume
            # VolumeType is an enumeration (0 = operating system volume): handed on as a number.
            $v.VolumeType = [int]$v.VolumeType
            $v
        }
    }
}
