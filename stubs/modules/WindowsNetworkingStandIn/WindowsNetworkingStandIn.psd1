# WindowsNetworkingStandIn.psd1 - manifest of the stand-in for Windows PowerShell's NetTCPIP, NetQos,
# NetAdapter, DnsClient and restore-point cmdlets, used to run FennoRio TCP Tweaker off Windows.
# The functions are listed explicitly so PowerShell can autoload the module with -NoProfile.
@{
    RootModule           = 'WindowsNetworkingStandIn.psm1'
    ModuleVersion        = '1.0.0'
    GUID                 = '569286d4-3028-449a-98c6-db296a9b194b'
    Description          = 'Stand-in for the Windows networking and restore-point cmdlets FennoRio TCP Tweaker calls, for running it off Windows.'
    CompatiblePSEditions = @('Core')
    PowerShellVersion    = '7.5'
    FunctionsToExport    = @(
        'Get-NetTCPSetting'
        'Get-NetIPInterface'
        'Set-NetIPInterface'
        'Get-NetAdapter'
        'Get-NetAdapterBinding'
        'Set-NetAdapterBinding'
        'Get-DnsClientServerAddress'
        'Set-DnsClientServerAddress'
        'New-NetQosPolicy'
        'Get-NetQosPolicy'
        'Remove-NetQosPolicy'
        'Checkpoint-Computer'
        'Get-ComputerRestorePoint'
    )
    CmdletsToExport      = @()
    VariablesToExport    = @()
    AliasesToExport      = @()
}
