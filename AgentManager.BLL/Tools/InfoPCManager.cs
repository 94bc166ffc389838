/*
 * Gathers machine and network-adapter details and returns them as indented JSON strings.
 * GetNetworkInterfaceInfo builds one model per adapter from System.Net.NetworkInformation. The two
 * filtered variants deserialize that JSON back into models and keep only adapters that are up and
 * of one given type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using AgentManager.BLL.Models.Info;
using System.Net.NetworkInformation;

namespace AgentManager.BLL.Tools
{
    /// <summary>
    /// Serve per aggregare le informazioni fisiche rispetto la macchina
    /// </summary>
    public static class InfoPCManager
    {
        /// <summary>
        /// Restituisce le informazioni su Nome Macchine ed altro
        /// </summary>
        /// <returns></returns>
        public static string GetMachineInfo()
        {
            // Only MachineName is set; the model's other properties are serialized with their
            // default values.
            MachineInfoModel info = new MachineInfoModel();

            info.MachineName = Environment.MachineName;

            return JsonConvert.SerializeObject(info, Formatting.Indented);
        }


        /// <summary>
        /// Interfacce di rete disponibili
        /// </summary>
        /// <returns></returns>
        public static string GetNetworkInterfaceInfo()
        {
            List<NetworkInterfaceInfoModel> lst = new List<NetworkInterfaceInfoModel>();
            NetworkInterface[] nics = NetworkInterface.GetAllNetworkInterfaces();
            foreach (NetworkInterface adapter in nics)
            {

                NetworkInterfaceInfoModel nii = new NetworkInterfaceInfoModel();

                nii.Description = adapter.Description;
                nii.Name = adapter.Name;
                nii.Id = adapter.Id;
                nii.OperationalStatus = adapter.OperationalStatus.ToString();
                nii.NetworkInterfaceType = adapter.NetworkInterfaceType.ToString();


                // PhysicalAddress.ToString gives the hardware address as hex digits without
                // separators.
                nii.PhysicalAddress = adapter.GetPhysicalAddress().ToString();

                // Each address overwrites the previous one until an IPv4 address stops the loop.
                // An adapter with only IPv6 addresses ends up with its last one, and an adapter
                // with no unicast address leaves both fields unset.
                foreach (UnicastIPAddressInformation ip in adapter.GetIPProperties().UnicastAddresses)
                {

                    nii.IpAddress = ip.Address.ToString();
                    nii.IpAddressFamily = ip.Address.AddressFamily.ToString();
                    // The adapter's first IPv4 address is kept: its other addresses do not replace it.
                    if (ip.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                        break;
                }
                lst.Add(nii);
            }

            return JsonConvert.SerializeObject(lst, Formatting.Indented);

        }

        public static string GetNetworkInterfaceInfo_Up_Ethernet()
        {
            // Filtering compares the serialized enum names, so only the exact type Ethernet
            // matches and variants such as GigabitEthernet are left out. With no match the result
            // is an empty JSON array.
            List<NetworkInterfaceInfoModel> lstall = Newtonsoft.Json.JsonConvert.DeserializeObject<List<NetworkInterfaceInfoModel>>(GetNetworkInterfaceInfo());
            return Newtonsoft.Json.JsonConvert.SerializeObject(lstall.Where(nii => nii.OperationalStatus == "Up" && nii.NetworkInterfaceType == "Ethernet"), Newtonsoft.Json.Formatting.Indented);
        }

        public static string GetNetworkInterfaceInfo_Up_Wireless80211()
        {
            // Makes the same round trip, keeping the adapters that are up and of type
            // Wireless80211.
            List<NetworkInterfaceInfoModel> lstall = Newtonsoft.Json.JsonConvert.DeserializeObject<List<NetworkInterfaceInfoModel>>(GetNetworkInterfaceInfo());
            return Newtonsoft.Json.JsonConvert.SerializeObject(lstall.Where(nii => nii.OperationalStatus == "Up" && nii.NetworkInterfaceType == "Wireless80211"), Newtonsoft.Json.Formatting.Indented);
        }

    }
}
