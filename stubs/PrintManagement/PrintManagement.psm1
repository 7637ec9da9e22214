# Stand-in for Windows' PrintManagement module, with only the cmdlets that IppInstaller's PowerShell text calls.
# The queues are the keys of Mono's registry store (values.xml files under MONO_REGISTRY_PATH) that stubs/run sets
# up and rundll32.exe fills; a printer property is a string value of the queue's PrinterDriverData key.
# Mono keeps key folders in lower case, so a printer name is looked up in lower case.

$printers = Join-Path $env:MONO_REGISTRY_PATH 'LocalMachine/software/microsoft/windows nt/currentversion/print/printers'

function Get-DriverDataFile([string]$PrinterName) {
    $queue = Join-Path $printers $PrinterName.ToLower()
    if (-not (Test-Path -LiteralPath $queue)) { throw "The printer $PrinterName was not found." }
    Join-Path $queue 'printerdriverdata/values.xml'
}

function Read-DriverData([string]$File) {
    if (Test-Path -LiteralPath $File) { [xml](Get-Content -Raw -LiteralPath $File) } else { [xml]'<values/>' }
}

function Get-Printer {
    Get-ChildItem -Directory -LiteralPath $printers | ForEach-Object { [pscustomobject]@{ Name = $_.Name } }
}

function Get-PrinterProperty([Parameter(Mandatory)][string]$PrinterName, [string]$PropertyName) {
    (Read-DriverData (Get-DriverDataFile $PrinterName)).SelectNodes('/values/value[@type="string"]') |
        Where-Object { -not $PropertyName -or $_.name -eq $PropertyName } |
        ForEach-Object { [pscustomobject]@{ PropertyName = $_.name; Type = 'String'; Value = $_.InnerText } }
}

function Set-PrinterProperty([Parameter(Mandatory)][string]$PrinterName, [Parameter(Mandatory)][string]$PropertyName,
                             [Parameter(Mandatory)][string]$Value) {
    $file = Get-DriverDataFile $PrinterName
    $xml = Read-DriverData $file
    $node = $xml.DocumentElement.ChildNodes | Where-Object { $_.name -eq $PropertyName } | Select-Object -First 1
    if (-not $node) {
        $node = $xml.DocumentElement.AppendChild($xml.CreateElement('value'))
        $node.SetAttribute('name', $PropertyName)
    }
    $node.SetAttribute('type', 'string')
    $node.InnerText = $Value
    New-Item -ItemType Directory -Force -Path (Split-Path $file) | Out-Null
    $xml.Save($file)
}

Export-ModuleMember -Function Get-Printer, Get-PrinterProperty, Set-PrinterProperty
