# Run by WindowsConnection in Windows PowerShell 5.1, as -EncodedCommand. OBVINIX_MODE is
# Inventory (stdout: a JSON array of every installed printer, UTF-8) or Create (adds the printer
# that OBVINIX_TARGET, the PrinterTarget as JSON, describes). Target values reach the
# PrintManagement cmdlets only as parameters. A failure exits 1 with its message on stderr.
$ErrorActionPreference = 'Stop'
try {
    [Console]::OutputEncoding = New-Object System.Text.UTF8Encoding $false
    Import-Module PrintManagement
    switch ($env:OBVINIX_MODE) {
        'Inventory' {
            # A printer whose port is not listed here (or when the ports cannot be read) is
            # reported with PortKnown false.
            $ports = @{}
            try { foreach ($port in Get-PrinterPort) { $ports[$port.Name] = $port } } catch { $ports = @{} }
            $rows = @(foreach ($printer in Get-Printer) {
                $connection = [string]$printer.Type -eq 'Connection'
                $port = $ports[[string]$printer.PortName]
                [pscustomobject]@{
                    Name = [string]$printer.Name
                    Driver = [string]$printer.DriverName
                    PortName = [string]$printer.PortName
                    SharePath = if (-not $connection) { '' } elseif ($printer.ComputerName -and $printer.ShareName) { '\\' + ([string]$printer.ComputerName).TrimStart('\') + '\' + $printer.ShareName } else { [string]$printer.Name }
                    Address = if ($port) { [string]$port.PrinterHostAddress } else { '' }
                    Port = if ($port) { [int]$port.PortNumber } else { 0 }
                    Protocol = if ($port) { [int]$port.Protocol } else { 0 }
                    PortKnown = $connection -or $null -ne $port
                    LprQueue = if ($port) { [string]$port.LprQueueName } else { '' }
                    LprByteCounting = if ($port) { [bool]$port.LprByteCounting } else { $false }
                }
            })
            [Console]::Out.Write((ConvertTo-Json -InputObject $rows -Compress))
        }
        'Create' {
            $target = $env:OBVINIX_TARGET | ConvertFrom-Json
            switch ($target.Kind) {
                'Shared' { Add-Printer -ConnectionName $target.SharePath }
                'Tcp' {
                    $portName = 'ObviNix_' + $target.Address + '_' + $target.Port
                    Add-PrinterPort -Name $portName -PrinterHostAddress $target.Address -PortNumber $target.Port
                    Add-Printer -Name $target.QueueName -DriverName $target.Driver -PortName $portName
                }
                'Lpr' {
                    $portName = 'ObviNix_' + $target.Address + '_' + $target.LprQueue
                    Add-PrinterPort -Name $portName -LprHostAddress $target.Address -LprQueueName $target.LprQueue -LprByteCounting:([bool]$target.LprByteCounting)
                    Add-Printer -Name $target.QueueName -DriverName $target.Driver -PortName $portName
                }
                default { throw "지원하지 않는 연결 방식입니다: $($target.Kind)" }
            }
        }
        default { throw "지원하지 않는 작업입니다: $env:OBVINIX_MODE" }
    }
}
catch {
    [Console]::Error.WriteLine($_.Exception.Message)
    exit 1
}
