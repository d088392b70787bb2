# Stand-in for the Windows PrintManagement module: Get-Printer, Get-PrinterPort, Add-PrinterPort
# and Add-Printer, with only the parameters and properties that src/Connection.ps1 uses, over the
# spooler stand-in's state file (SPOOLER_STATE): its printer, share, port and driver lines.

function Read-State {
    foreach ($line in Get-Content -LiteralPath $env:SPOOLER_STATE -Encoding utf8) {
        if ($line -and -not $line.StartsWith('#')) { , ($line -split '\|') }
    }
}
function Add-State([string[]] $Fields) { Add-Content -LiteralPath $env:SPOOLER_STATE -Value ($Fields -join '|') -Encoding utf8 }
function Find-State([string] $Kind, [string] $Name) { Read-State | Where-Object { $_[0] -eq $Kind -and $_[1] -eq $Name } }

function Get-Printer {
    foreach ($f in Read-State | Where-Object { $_[0] -eq 'printer' }) {
        # A connection is named \\server\share.
        $connection = $f[1] -match '^\\\\([^\\]+)\\(.+)$'
        [pscustomobject]@{
            Name = $f[1]; DriverName = $f[2]; PortName = $f[3]
            Type = if ($connection) { 'Connection' } else { 'Local' }
            ComputerName = if ($connection) { $Matches[1] } else { '' }
            ShareName = if ($connection) { $Matches[2] } else { '' }
        }
    }
}

# port|NAME|ADDRESS|PORTNUMBER|PROTOCOL(1 RAW, 2 LPR)|LPRQUEUE|BYTECOUNTING; a port line with only
# a name is a local port.
function Get-PrinterPort {
    foreach ($f in Read-State | Where-Object { $_[0] -eq 'port' }) {
        [pscustomobject]@{
            Name = $f[1]; PrinterHostAddress = $f[2]; PortNumber = [int]$f[3]; Protocol = [int]$f[4]
            LprQueueName = $f[5]; LprByteCounting = $f[6] -eq 'true'
        }
    }
}

function Add-PrinterPort {
    [CmdletBinding(DefaultParameterSetName = 'tcp')]
    param(
        [Parameter(Mandatory, Position = 0)] [string] $Name,
        [Parameter(Mandatory, ParameterSetName = 'tcp')] [string] $PrinterHostAddress,
        [Parameter(ParameterSetName = 'tcp')] [uint32] $PortNumber = 9100,
        [Parameter(Mandatory, ParameterSetName = 'tcplpr')] [string] $LprHostAddress,
        [Parameter(Mandatory, ParameterSetName = 'tcplpr')] [string] $LprQueueName,
        [Parameter(ParameterSetName = 'tcplpr')] [switch] $LprByteCounting)
    if (Find-State 'port' $Name) { throw 'The specified port already exists.' }
    if ($PSCmdlet.ParameterSetName -eq 'tcp') { Add-State 'port', $Name, $PrinterHostAddress, $PortNumber, 1, '', 'false' }
    else { Add-State 'port', $Name, $LprHostAddress, 515, 2, $LprQueueName, "$($LprByteCounting.IsPresent)".ToLower() }
}

function Add-Printer {
    [CmdletBinding(DefaultParameterSetName = 'local')]
    param(
        [Parameter(Mandatory, ParameterSetName = 'connection')] [string] $ConnectionName,
        [Parameter(Mandatory, Position = 0, ParameterSetName = 'local')] [string] $Name,
        [Parameter(Mandatory, ParameterSetName = 'local')] [string] $DriverName,
        [Parameter(Mandatory, ParameterSetName = 'local')] [string] $PortName)
    if ($PSCmdlet.ParameterSetName -eq 'connection') {
        # The host must offer the share: share|HOST|SHARE|DRIVER.
        if ($ConnectionName -notmatch '^\\\\([^\\]+)\\(.+)$') { throw 'The printer name is invalid.' }
        $hostName = $Matches[1]; $shareName = $Matches[2]
        $share = Read-State | Where-Object { $_[0] -eq 'share' -and $_[1] -eq $hostName -and $_[2] -eq $shareName } | Select-Object -First 1
        if (-not $share) { throw 'The printer name is invalid.' }
        if (Find-State 'printer' $ConnectionName) { throw 'The printer already exists.' }
        Add-State 'printer', $ConnectionName, $share[3], $ConnectionName, 0
        return
    }
    if (Find-State 'printer' $Name) { throw 'The printer already exists.' }
    if (-not (Find-State 'driver' $DriverName)) { throw 'The specified driver does not exist. Use add-printerdriver to add a new driver, or specify an existing driver.' }
    if (-not (Find-State 'port' $PortName)) { throw 'The specified port is unknown.' }
    Add-State 'printer', $Name, $DriverName, $PortName, 0
}
