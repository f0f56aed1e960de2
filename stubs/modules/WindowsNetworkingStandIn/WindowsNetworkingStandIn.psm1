# WindowsNetworkingStandIn.psm1 - stand-in for Windows PowerShell's NetTCPIP, NetQos, NetAdapter,
# DnsClient and restore-point cmdlets, so FennoRio TCP Tweaker can run off Windows (PowerShell 7
# on Linux). It has only the cmdlets and parameters the program calls.
#
# State:
#   $env:STUB_STATE/powershell.json  this module's state (adapters, QoS policies, restore points);
#                                    a missing file means empty state. Locked by powershell.json.lock.
#   $env:STUB_STATE/netsh-tcp.conf   TCP settings kept by the netsh.exe stand-in (read only here).
#   $env:MONO_REGISTRY_PATH          Mono's machine registry store. The adapters are the GUID subkeys
#                                    of HKLM\SYSTEM\CurrentControlSet\Services\Tcpip\Parameters\Interfaces,
#                                    and the DNS servers are their NameServer values.

Set-StrictMode -Version 3.0

$script:InterfacesKey = 'SYSTEM\CurrentControlSet\Services\Tcpip\Parameters\Interfaces'
$script:ConnectionsKey = 'SYSTEM\CurrentControlSet\Control\Network\{4D36E972-E325-11CE-BFC1-08002BE10318}'

# ---------------------------------------------------------------- helpers (not exported)

function Get-RequiredDirectory([string]$Variable) {
    $value = [Environment]::GetEnvironmentVariable($Variable)
    if ([string]::IsNullOrWhiteSpace($value)) { throw "$Variable is not set; the Windows networking stand-in needs it." }
    if (-not [IO.Directory]::Exists($value)) { throw "$Variable points to '$value', which is not a folder." }
    $value
}

# Returns the name from $Allowed that equals $Value ignoring case, so stored text reads as Windows shows it.
function Get-CanonicalName([string]$Value, [string[]]$Allowed) {
    foreach ($name in $Allowed) { if ($name -eq $Value) { return $name } }
    $Value
}

function Write-FileAtomically([string]$Path, [string]$Text) {
    $temp = Join-Path ([IO.Path]::GetDirectoryName($Path)) ('.' + [IO.Path]::GetFileName($Path) + '.' + $PID + '.tmp')
    $bytes = [Text.UTF8Encoding]::new($false).GetBytes($Text)
    $stream = [IO.File]::Create($temp)
    try { $stream.Write($bytes, 0, $bytes.Length); $stream.Flush($true) } finally { $stream.Dispose() }
    [IO.File]::Move($temp, $Path, $true)
}

# Runs $Action with the state hashtable while holding the state lock; writes the file back (whole
# file, temp then rename) only when the action changed the state. The action sees the calling
# function's variables through dynamic scope, so the locals here carry a 'state' prefix.
function Invoke-StandInState([scriptblock]$Action) {
    $stateDir = Get-RequiredDirectory 'STUB_STATE'
    $stateFile = Join-Path $stateDir 'powershell.json'
    $stateLockFile = Join-Path $stateDir 'powershell.json.lock'
    $stateDeadline = [DateTime]::UtcNow.AddSeconds(30)
    $stateLock = $null
    while ($null -eq $stateLock) {
        try { $stateLock = [IO.File]::Open($stateLockFile, [IO.FileMode]::OpenOrCreate, [IO.FileAccess]::ReadWrite, [IO.FileShare]::None) }
        catch [System.IO.IOException] {
            if ([DateTime]::UtcNow -ge $stateDeadline) { throw "Timed out waiting for the stand-in state lock $stateLockFile." }
            Start-Sleep -Milliseconds 50
        }
    }
    try {
        $state = $null
        if ([IO.File]::Exists($stateFile)) {
            $stateText = [IO.File]::ReadAllText($stateFile)
            if (-not [string]::IsNullOrWhiteSpace($stateText)) {
                try { $state = ConvertFrom-Json -InputObject $stateText -AsHashtable -DateKind String }
                catch { throw "Stand-in state file $stateFile is not valid JSON: $($_.Exception.Message)" }
                if ($state -isnot [Collections.IDictionary]) { throw "Stand-in state file $stateFile does not hold a JSON object." }
            }
        }
        if ($null -eq $state) { $state = [ordered]@{} }
        if ($null -eq $state['adapters']) { $state['adapters'] = [ordered]@{} }
        if ($null -eq $state['qosPolicies']) { $state['qosPolicies'] = @() }
        if ($null -eq $state['restorePoints']) { $state['restorePoints'] = @() }
        $stateBefore = ConvertTo-Json -InputObject $state -Depth 10
        $stateResult = & $Action $state
        $stateAfter = ConvertTo-Json -InputObject $state -Depth 10
        if ($stateAfter -cne $stateBefore) { Write-FileAtomically $stateFile ($stateAfter + "`n") }
    }
    finally { $stateLock.Dispose() }
    # Emitted only after the lock is released, since a later pipeline stage may take it again.
    $stateResult
}

# Folder of an HKLM key in Mono's registry store (Mono keeps key names lowercased).
function Get-MachineKeyDirectory([string]$Key) {
    $dir = Join-Path (Get-RequiredDirectory 'MONO_REGISTRY_PATH') 'LocalMachine'
    foreach ($part in $Key.Split('\')) { $dir = Join-Path $dir $part.ToLowerInvariant() }
    $dir
}

# Subfolder of $Parent whose name parses as $Guid (with or without braces), or $null.
function Find-GuidSubkey([string]$Parent, [guid]$Guid) {
    if (-not [IO.Directory]::Exists($Parent)) { return $null }
    foreach ($dir in [IO.Directory]::GetDirectories($Parent)) {
        $parsed = [guid]::Empty
        if ([guid]::TryParse([IO.Path]::GetFileName($dir), [ref]$parsed) -and $parsed -eq $Guid) { return $dir }
    }
    $null
}

# Reads one value from a key folder's values.xml as text (string-array parts joined by ','), or $null.
function Read-RegistryText([string]$KeyDir, [string]$Name) {
    $file = Join-Path $KeyDir 'values.xml'
    if (-not [IO.File]::Exists($file)) { return $null }
    try { $xml = [xml][IO.File]::ReadAllText($file) } catch { throw "Registry file $file is not valid XML: $($_.Exception.Message)" }
    foreach ($node in $xml.SelectNodes('/values/value')) {
        if ($node.GetAttribute('name') -cne $Name) { continue }
        if ($node.GetAttribute('type') -eq 'string-array') { return (@($node.SelectNodes('string') | ForEach-Object InnerText) -join ',') }
        return $node.InnerText
    }
    $null
}

# Sets a string value in a key folder's values.xml the way Mono writes it, leaving all other text
# of the file unchanged (the file is created when absent).
function Write-RegistryString([string]$KeyDir, [string]$Name, [string]$Value) {
    $file = Join-Path $KeyDir 'values.xml'
    $escapedName = [Security.SecurityElement]::Escape($Name)
    $element = if ($Value.Length -eq 0) { "<value name=`"$escapedName`"`ntype=`"string`"/>" }
               else { "<value name=`"$escapedName`"`ntype=`"string`">" + [Security.SecurityElement]::Escape($Value) + '</value>' }
    $text = if ([IO.File]::Exists($file)) { [IO.File]::ReadAllText($file) } else { "<values>`n</values>`n" }
    $existing = [regex]::Match($text, '(?s)<value\b[^>]*?\bname="' + [regex]::Escape($escapedName) + '"[^>]*?(/>|>.*?</value>)')
    if ($existing.Success) {
        $text = $text.Substring(0, $existing.Index) + $element + $text.Substring($existing.Index + $existing.Length)
    }
    elseif (($end = $text.LastIndexOf('</values>')) -ge 0) {
        $text = $text.Substring(0, $end) + $element + "`n" + $text.Substring($end)
    }
    elseif (($empty = [regex]::Match($text, '<values\s*/>')).Success) {
        $text = $text.Substring(0, $empty.Index) + "<values>`n$element`n</values>" + $text.Substring($empty.Index + $empty.Length)
    }
    else { throw "Registry file $file has no <values> element." }
    Write-FileAtomically $file $text
}

# The stand-in adapters: one per GUID-named subkey of the Interfaces key, each with an ifIndex that
# is assigned once and kept in the state. Returns internal records.
function Get-AdapterRecord($State) {
    $root = Get-MachineKeyDirectory $script:InterfacesKey
    if (-not [IO.Directory]::Exists($root)) { return }
    $adapters = $State['adapters']
    foreach ($dir in ([IO.Directory]::GetDirectories($root) | Sort-Object)) {
        $guid = [guid]::Empty
        if (-not [guid]::TryParse([IO.Path]::GetFileName($dir), [ref]$guid)) { continue }
        $id = $guid.ToString()
        if ($null -eq $adapters[$id]) {
            # Windows gives ifIndex 1 to loopback, so stand-in adapters start at 2.
            $used = @(2) + @($adapters.Values | ForEach-Object { [int]$_['ifIndex'] + 1 })
            $adapters[$id] = [ordered]@{ ifIndex = [int]($used | Measure-Object -Maximum).Maximum }
        }
        $entry = $adapters[$id]
        $name = $null
        $connection = Find-GuidSubkey (Get-MachineKeyDirectory $script:ConnectionsKey) $guid
        if ($null -ne $connection) { $name = Read-RegistryText (Join-Path $connection 'connection') 'Name' }
        if ([string]::IsNullOrWhiteSpace($name)) { $name = "Ethernet (stand-in) $($entry['ifIndex'])" }
        [pscustomobject]@{ Guid = $guid; ifIndex = [int]$entry['ifIndex']; Name = $name; KeyDir = $dir; Entry = $entry }
    }
}

function Get-AdapterByIndex($State, [int]$InterfaceIndex, [string]$ClassName) {
    $found = @(Get-AdapterRecord $State | Where-Object ifIndex -eq $InterfaceIndex)
    if ($found.Count -eq 0) { throw "No $ClassName objects found with property 'InterfaceIndex' equal to '$InterfaceIndex'." }
    $found[0]
}

function Get-AdapterByName($State, [string]$Name) {
    $found = @(Get-AdapterRecord $State | Where-Object { $_.Name -like $Name })
    if ($found.Count -eq 0 -and -not [WildcardPattern]::ContainsWildcardCharacters($Name)) {
        throw "No MSFT_NetAdapterBindingSettingData objects found with property 'Name' equal to '$Name'."
    }
    $found
}

# ---------------------------------------------------------------- NetTCPIP

function Get-NetTCPSetting {
    [CmdletBinding()]
    param([Parameter(Mandatory)][ValidateSet('Internet')][string]$SettingName)
    $values = @{ congestionprovider = 'cubic'; minrto = '300'; heuristics = 'disabled' }
    $file = Join-Path (Get-RequiredDirectory 'STUB_STATE') 'netsh-tcp.conf'
    if ([IO.File]::Exists($file)) {
        foreach ($line in [IO.File]::ReadAllLines($file)) {
            $at = $line.IndexOf('=')
            if ($at -le 0) { continue }
            $key = $line.Substring(0, $at).Trim().ToLowerInvariant()
            $value = $line.Substring($at + 1).Trim()
            if ($values.ContainsKey($key) -and $value.Length -gt 0) { $values[$key] = $value }
        }
    }
    $minRto = 0
    if (-not [int]::TryParse($values.minrto, [ref]$minRto)) { throw "netsh-tcp.conf holds a non-numeric minrto '$($values.minrto)'." }
    [pscustomobject]@{
        SettingName        = 'Internet'
        MinRtoMs           = $minRto
        CongestionProvider = Get-CanonicalName $values.congestionprovider @('Default', 'None', 'CTCP', 'DCTCP', 'NewReno', 'CUBIC', 'BBR2')
        ScalingHeuristics  = Get-CanonicalName $values.heuristics @('Disabled', 'Enabled', 'Default')
    }
}

function Get-NetIPInterface {
    [CmdletBinding()]
    param(
        [Parameter(Mandatory)][int]$InterfaceIndex,
        [Parameter(Mandatory)][ValidateSet('IPv4')][string]$AddressFamily,
        [ValidateSet('ActiveStore', 'PersistentStore')][string]$PolicyStore = 'ActiveStore'
    )
    $store = Get-CanonicalName $PolicyStore @('ActiveStore', 'PersistentStore')
    Invoke-StandInState {
        param($state)
        $adapter = Get-AdapterByIndex $state $InterfaceIndex 'MSFT_NetIPInterface'
        $mtu = 1500
        $stores = $adapter.Entry['ipv4MtuBytes']
        if ($null -ne $stores -and $null -ne $stores[$store]) { $mtu = [int]$stores[$store] }
        [pscustomobject]@{ InterfaceIndex = $adapter.ifIndex; AddressFamily = 'IPv4'; NlMtuBytes = $mtu; PolicyStore = $store }
    }
}

function Set-NetIPInterface {
    [CmdletBinding()]
    param(
        [Parameter(Mandatory)][int]$InterfaceIndex,
        [Parameter(Mandatory)][ValidateSet('IPv4')][string]$AddressFamily,
        [ValidateSet('ActiveStore', 'PersistentStore')][string]$PolicyStore = 'ActiveStore',
        [Parameter(Mandatory)][ValidateRange(576, 9000)][int]$NlMtuBytes
    )
    $store = Get-CanonicalName $PolicyStore @('ActiveStore', 'PersistentStore')
    Invoke-StandInState {
        param($state)
        $adapter = Get-AdapterByIndex $state $InterfaceIndex 'MSFT_NetIPInterface'
        if ($null -eq $adapter.Entry['ipv4MtuBytes']) { $adapter.Entry['ipv4MtuBytes'] = [ordered]@{} }
        $adapter.Entry['ipv4MtuBytes'][$store] = $NlMtuBytes
    }
}

# ---------------------------------------------------------------- NetAdapter

function Get-NetAdapter {
    [CmdletBinding()]
    param([switch]$IncludeHidden)
    Invoke-StandInState {
        param($state)
        Get-AdapterRecord $state | ForEach-Object { [pscustomobject]@{ Name = $_.Name; InterfaceGuid = $_.Guid; ifIndex = $_.ifIndex } }
    }
}

function Get-NetAdapterBinding {
    [CmdletBinding()]
    param(
        [Parameter(Mandatory)][string]$Name,
        [switch]$IncludeHidden,
        [Parameter(Mandatory)][ValidateSet('ms_tcpip6')][string]$ComponentID
    )
    Invoke-StandInState {
        param($state)
        foreach ($adapter in Get-AdapterByName $state $Name) {
            $enabled = $adapter.Entry['ipv6Enabled']
            [pscustomobject]@{ Name = $adapter.Name; ComponentID = 'ms_tcpip6'; Enabled = ($null -eq $enabled -or [bool]$enabled) }
        }
    }
}

function Set-NetAdapterBinding {
    [CmdletBinding()]
    param(
        [Parameter(Mandatory)][string]$Name,
        [switch]$IncludeHidden,
        [Parameter(Mandatory)][ValidateSet('ms_tcpip6')][string]$ComponentID,
        [Parameter(Mandatory)][bool]$Enabled
    )
    Invoke-StandInState {
        param($state)
        foreach ($adapter in Get-AdapterByName $state $Name) { $adapter.Entry['ipv6Enabled'] = $Enabled }
    }
}

# ---------------------------------------------------------------- DnsClient

function Get-DnsClientServerAddress {
    [CmdletBinding()]
    param(
        [Parameter(Mandatory)][int]$InterfaceIndex,
        [Parameter(Mandatory)][ValidateSet('IPv4')][string]$AddressFamily
    )
    Invoke-StandInState {
        param($state)
        $adapter = Get-AdapterByIndex $state $InterfaceIndex 'MSFT_DNSClientServerAddress'
        $text = Read-RegistryText $adapter.KeyDir 'NameServer'
        [string[]]$servers = if ($null -eq $text) { @() } else { $text.Split([char[]]', ', [StringSplitOptions]::RemoveEmptyEntries) }
        [pscustomobject]@{ InterfaceIndex = $adapter.ifIndex; AddressFamily = 'IPv4'; ServerAddresses = $servers }
    }
}

function Set-DnsClientServerAddress {
    [CmdletBinding(DefaultParameterSetName = 'Static')]
    param(
        [Parameter(Mandatory, ValueFromPipelineByPropertyName)][int]$InterfaceIndex,
        [Parameter(Mandatory, ParameterSetName = 'Static')][string[]]$ServerAddresses,
        [Parameter(Mandatory, ParameterSetName = 'Reset')][switch]$ResetServerAddresses
    )
    process {
        $value = ''
        if ($PSCmdlet.ParameterSetName -eq 'Static') {
            foreach ($server in $ServerAddresses) {
                $address = $null
                if (-not [Net.IPAddress]::TryParse($server, [ref]$address) -or $address.AddressFamily -ne [Net.Sockets.AddressFamily]::InterNetwork) {
                    throw "'$server' is not a valid IPv4 DNS server address (the stand-in keeps IPv4 servers only)."
                }
            }
            $value = $ServerAddresses -join ','
        }
        Invoke-StandInState {
            param($state)
            $adapter = Get-AdapterByIndex $state $InterfaceIndex 'MSFT_DNSClientServerAddress'
            Write-RegistryString $adapter.KeyDir 'NameServer' $value
        }
    }
}

# ---------------------------------------------------------------- NetQos

$script:QosNetworkProfiles = @('Domain', 'Private', 'Public', 'All')
$script:QosProtocols = @('None', 'TCP', 'UDP', 'Both')

function New-NetQosPolicy {
    [CmdletBinding()]
    param(
        [Parameter(Mandatory)][string]$Name,
        [ValidateSet('localhost')][string]$PolicyStore = 'localhost',
        [Parameter(Mandatory)][string]$AppPathNameMatchCondition,
        [Parameter(Mandatory)][ValidateRange(0, 63)][int]$DSCPAction,
        [ValidateSet('Domain', 'Private', 'Public', 'All')][string]$NetworkProfile = 'All',
        [ValidateSet('None', 'TCP', 'UDP', 'Both')][string]$IPProtocolMatchCondition = 'Both',
        [ValidateRange(0, 255)][int]$Precedence = 127
    )
    if ([string]::IsNullOrWhiteSpace($Name)) { throw 'A QoS policy name is required.' }
    $policy = [ordered]@{
        Name                         = $Name
        Owner                        = 'Group Policy (Machine)'
        NetworkProfile               = Get-CanonicalName $NetworkProfile $script:QosNetworkProfiles
        Precedence                   = $Precedence
        TemplateMatchCondition       = 'None'
        UserMatchCondition           = ''
        AppPathNameMatchCondition    = $AppPathNameMatchCondition
        NetDirectPortMatchCondition  = 0
        IPProtocolMatchCondition     = Get-CanonicalName $IPProtocolMatchCondition $script:QosProtocols
        IPPortMatchCondition         = 0
        IPSrcPrefixMatchCondition    = ''
        IPSrcPortStartMatchCondition = 0
        IPSrcPortEndMatchCondition   = 0
        IPDstPrefixMatchCondition    = ''
        IPDstPortStartMatchCondition = 0
        IPDstPortEndMatchCondition   = 0
        URIMatchCondition            = ''
        URIRecursiveMatchCondition   = $false
        DSCPAction                   = $DSCPAction
        PriorityValue8021Action      = -1
        MinBandwidthWeightAction     = 0
        ThrottleRateAction           = 0
    }
    Invoke-StandInState {
        param($state)
        if (@($state['qosPolicies'] | Where-Object { $_['Name'] -eq $Name }).Count -gt 0) {
            throw "A QoS policy named '$Name' already exists in store $PolicyStore."
        }
        $state['qosPolicies'] = @($state['qosPolicies']) + $policy
    }
    [pscustomobject]$policy
}

function Get-NetQosPolicy {
    [CmdletBinding()]
    param([ValidateSet('localhost')][string]$PolicyStore = 'localhost')
    Invoke-StandInState {
        param($state)
        foreach ($policy in $state['qosPolicies']) { [pscustomobject]$policy }
    }
}

function Remove-NetQosPolicy {
    [CmdletBinding(SupportsShouldProcess, ConfirmImpact = 'High')]
    param(
        [ValidateSet('localhost')][string]$PolicyStore = 'localhost',
        [Parameter(Mandatory)][string]$Name
    )
    if (-not $PSCmdlet.ShouldProcess($Name, 'Remove QoS policy')) { return }
    Invoke-StandInState {
        param($state)
        $kept = @($state['qosPolicies'] | Where-Object { $_['Name'] -ne $Name })
        if ($kept.Count -eq @($state['qosPolicies']).Count) {
            throw "No MSFT_NetQosPolicySettingData objects found with property 'Name' equal to '$Name'."
        }
        $state['qosPolicies'] = $kept
    }
}

# ---------------------------------------------------------------- System Restore

$script:RestorePointTypes = @('APPLICATION_INSTALL', 'APPLICATION_UNINSTALL', 'DEVICE_DRIVER_INSTALL', 'MODIFY_SETTINGS', 'CANCELLED_OPERATION')

function Checkpoint-Computer {
    [CmdletBinding()]
    param(
        [Parameter(Mandatory, Position = 0)][string]$Description,
        [ValidateSet('APPLICATION_INSTALL', 'APPLICATION_UNINSTALL', 'DEVICE_DRIVER_INSTALL', 'MODIFY_SETTINGS', 'CANCELLED_OPERATION')]
        [string]$RestorePointType = 'APPLICATION_INSTALL'
    )
    $type = Get-CanonicalName $RestorePointType $script:RestorePointTypes
    Invoke-StandInState {
        param($state)
        $last = ($state['restorePoints'] | ForEach-Object { [int]$_['SequenceNumber'] } | Measure-Object -Maximum).Maximum
        $point = [ordered]@{
            SequenceNumber   = if ($null -eq $last) { 1 } else { [int]$last + 1 }
            Description      = $Description
            RestorePointType = $type
            CreationTime     = [DateTime]::UtcNow.ToString('o')
        }
        $state['restorePoints'] = @($state['restorePoints']) + $point
    }
}

function Get-ComputerRestorePoint {
    [CmdletBinding()]
    param()
    Invoke-StandInState {
        param($state)
        foreach ($point in $state['restorePoints']) { [pscustomobject]$point }
    }
}
