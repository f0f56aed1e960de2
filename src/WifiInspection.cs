/*
 * Scans every wireless adapter through the native WLAN API and returns the access points they
 * report. Read opens one client handle and lists the adapters. For each adapter it fetches a BSS
 * list of fixed-size entries, which ReadEntry parses by byte offset, using Channel for the
 * frequency label. An adapter that fails is recorded as text, and Read throws only when no adapter
 * could be scanned.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace FennoRio.TcpTweaker;
public static class WifiInspection{internal const int BssEntrySize=360;internal const int InterfaceEntrySize=532;[DllImport("wlanapi.dll")]static extern uint WlanOpenHandle(uint version,nint reserved,out uint negotiated,out nint handle);
 [DllImport("wlanapi.dll")]static extern uint WlanCloseHandle(nint handle,nint reserved);[DllImport("wlanapi.dll")]static extern uint WlanEnumInterfaces(nint handle,nint reserved,out nint list);
 [DllImport("wlanapi.dll")]static extern uint WlanGetNetworkBssList(nint handle,ref Guid id,nint ssid,int type,[MarshalAs(UnmanagedType.Bool)] bool security,nint reserved,out nint list);
 [DllImport("wlanapi.dll")]static extern void WlanFreeMemory(nint memory);
 /// <summary>
 /// Turns any nonzero native return code into a Win32Exception that carries the system message for
 /// that code.
 /// </summary>
 static void Check(uint code){if(code!=0)throw new Win32Exception((int)code,"WLAN inspection failed: "+new Win32Exception((int)code).Message+". Check WLAN service, radio and Windows location permissions.");}
 /// <summary>
 /// The interface list begins with a count at offset 0 and entries from offset 8. The nested
 /// finally blocks free the list before the handle is closed, even when an exception is thrown.
 /// </summary>
 public static WifiScanResult Read(CancellationToken cancellationToken=default){nint handle;Check(WlanOpenHandle(2,0,out _,out handle));try{nint list;Check(WlanEnumInterfaces(handle,0,out list));try{int interfaceCount=Marshal.ReadInt32(list);if(interfaceCount<0||interfaceCount>256)throw new InvalidDataException("Invalid WLAN interface list.");
 // A failing adapter is recorded in scanErrors and skipped so the rest still scan. The count check
 // uses long so that count*BssEntrySize cannot overflow before it is compared with the bytes
 // after the 8-byte header.
 var networks=new List<WifiNetworkInfo>();var scanErrors=new List<string>();int scanned=0;for(int i=0;i<interfaceCount;i++){cancellationToken.ThrowIfCancellationRequested();var id=Marshal.PtrToStructure<Guid>(IntPtr.Add(list,8+i*InterfaceEntrySize));try{nint bss;Check(WlanGetNetworkBssList(handle,ref id,0,3,false,0,out bss));try{int size=Marshal.ReadInt32(bss);int count=Marshal.ReadInt32(bss,4);if(size<8||count<0||(long)count*BssEntrySize>size-8)throw new InvalidDataException("Invalid WLAN BSS list.");for(int j=0;j<count;j++)networks.Add(ReadEntry(IntPtr.Add(bss,8+j*BssEntrySize)));scanned++;}finally{WlanFreeMemory(bss);}}catch(Exception ex) when(ex is Win32Exception||ex is InvalidDataException){scanErrors.Add(id+": "+ex.Message);}}
 // If the machine has no adapters, Read returns an empty result rather than throwing. Duplicates
 // that share SSID, BSSID and channel across adapters are collapsed.
 if(interfaceCount>0&&scanned==0)throw new IOException(string.Join(Environment.NewLine,scanErrors));return new WifiScanResult(networks.DistinctBy(n=>(n.Ssid,n.Bssid,n.Channel)).ToList(),scanErrors,interfaceCount);}finally{WlanFreeMemory(list);}}finally{WlanCloseHandle(handle,0);}}
 /// <summary>
 /// An SSID length above 32 rejects the whole entry. The 6-byte BSSID is read at offset 40.
 /// Security comes from one flag bit at offset 88.
 /// </summary>
 internal static WifiNetworkInfo ReadEntry(nint entry){int length=Marshal.ReadInt32(entry);if(length<0||length>32)throw new InvalidDataException("Invalid SSID length.");var ssid=new byte[length];Marshal.Copy(IntPtr.Add(entry,4),ssid,0,length);var bssid=new byte[6];Marshal.Copy(IntPtr.Add(entry,40),bssid,0,6);uint khz=(uint)Marshal.ReadInt32(entry,92);int phy=Marshal.ReadInt32(entry,52);bool secure=(Marshal.ReadInt16(entry,88)&16)!=0;string radio=phy switch{4=>"802.11a",5=>"802.11b",6=>"802.11g",7=>"802.11n",8=>"802.11ac",10=>"802.11ax",11=>"802.11be",_=>"PHY "+phy};
 return new WifiNetworkInfo(length==0?"(Hidden SSID)":System.Text.Encoding.UTF8.GetString(ssid),string.Join(":",bssid.Select(b=>b.ToString("X2"))),Math.Clamp(Marshal.ReadInt32(entry,60),0,100),radio,Channel(khz),"Not inspected",secure?"Protected":"Open");}
 /// <summary>
 /// The 5935 case must stay before the 5 GHz range, which would otherwise label it 187. For
 /// example, 2437000 kHz gives 2437 MHz and (2437-2407)/5 = 6, and 5180 MHz gives (5180-5000)/5 =
 /// 36.
 /// </summary>
 internal static string Channel(uint khz){uint mhz=khz/1000;if(mhz==2484)return "14 (2.4 GHz)";if(mhz>=2412&&mhz<=2472)return $"{(mhz-2407)/5} (2.4 GHz)";if(mhz==5935)return "2 (6 GHz)";if(mhz>=5955&&mhz<=7115)return $"{(mhz-5950)/5} (6 GHz)";if(mhz>=5000&&mhz<5950)return $"{(mhz-5000)/5} (5 GHz)";return $"{mhz} MHz";}}
