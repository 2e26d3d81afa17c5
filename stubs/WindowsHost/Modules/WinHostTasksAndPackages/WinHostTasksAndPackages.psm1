# Stand-in for Windows (see README): Get-AppxPackage (the installed Windows packages, the machine
# description's "appx_packages" section) and Get-ScheduledTask (its "scheduled_tasks" section).

function Get-AppxPackage {
    param([string] $Name = '*', [switch] $AllUsers)
    foreach ($package in @((Get-WindowsHostMachine)['appx_packages'])) {
        if ($package -and $package.Name -like $Name) { [pscustomobject]$package }
    }
}

function Get-ScheduledTask {
    param([string] $TaskName = '*', [string] $TaskPath = '*')
    foreach ($task in @((Get-WindowsHostMachine)['scheduled_tasks'])) {
        if ($task -and $task.TaskName -like $TaskName -and $task.TaskPath -like $TaskPath) {
            $task.Actions = @($task.Actions | Where-Object { $_ } | ForEach-Object { [pscustomobject]$_ })
            [pscustomobject]$task
        }
    }
}

Export-ModuleMember -Function Get-AppxPackage, Get-ScheduledTask
