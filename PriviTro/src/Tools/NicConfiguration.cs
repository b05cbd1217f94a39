/*
 * Sets static IPv4 addresses on a network adapter through the WMI class
 * Win32_NetworkAdapterConfiguration, using ORMi, and reads adapter names, descriptions and IPv4
 * addresses from System.Net.NetworkInformation. Each set or add call runs on a worker task and
 * queries every adapter configuration. It keeps the one whose Description matches exactly, calls
 * EnableStatic on it, and turns the WMI return code into a bool. The Add methods first read the
 * adapter's current IPv4 address/mask pairs by description and append the new pair, so the whole
 * list is written back at once. The errMsg field is shared by all calls on an instance and
 * describes the most recent one.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using ORMi;

namespace Tools
{
  public class NicConfiguration
  {
    /// <summary>
    /// Reset to empty at the start of each set or add call. It is filled only when no adapter
    /// matches, an exception is caught, or WMI returns 0x80070057. Any other failing code leaves it
    /// empty while the method returns false.
    /// </summary>
    public string errMsg = "";

    /// <summary>
    /// Set static IP address using Win32_NetworkAdapterConfiguration
    /// </summary>
    public async Task<bool> SetStaticAddressesAsync(string adapterDescription, string[] addresses, string[] masks)
    {
      errMsg = "";
      // -1 is neither 0 nor 1, so the method returns false unless EnableStatic actually ran and
      // reported success.
      long success = -1;
      await Task.Run(() =>
      {
        WMIHelper wmiNetworkAdapter = new WMIHelper("root\\CimV2");
        try
        {
          // ToList pulls every configuration row before filtering in memory. SingleOrDefault gives
          // null when nothing matches and throws when two adapters share the description; that
          // exception lands in the catch below as errMsg.
          NetworkAdapterConfiguration adapter =
              wmiNetworkAdapter
              .Query<NetworkAdapterConfiguration>()
              .ToList()
              .Where(n => n.Description == adapterDescription)
              .SingleOrDefault();
          if(adapter != null)
          {
            success = adapter.EnableStatic(addresses, masks);
          }
          else
          {
            errMsg = "No network interfaces found meeting the description provided.";
            success = -1;
          }
        }
        catch (Exception error)
        {
          errMsg = error.Message;
          success = -1;
        }
        if (success == 0x80070057)
        {
          errMsg = "The Parameter is incorrect.";
        }
      });

      // Both 0 and 1 from EnableStatic count as success. Every other code, including the -1
      // sentinel, returns false.
      return success == 0 || success == 1;
    }

    /// <summary>
    /// Set static addresses on an adapter.
    /// </summary>
    /// <param name="adapterDescription"></param>
    /// <param name="addresses"></param>
    /// <param name="masks"></param>
    /// <returns></returns>
    public bool SetStaticAddresses(string adapterDescription, string[] addresses, string[] masks)
    {
      errMsg = "";
      long success = -1;
      // The caller blocks on this event until the task signals it, which turns the task-based work
      // into a synchronous call.
      AutoResetEvent alertMe = new AutoResetEvent(false);
      // Run this routine on a task, waiting till complete so
      // we make our call synchronously.
      Task.Run(() =>
      {
        try
        {
          WMIHelper wmiNetworkAdapter = new WMIHelper("root\\CimV2");
          NetworkAdapterConfiguration adapter =
              wmiNetworkAdapter
              .Query<NetworkAdapterConfiguration>()
              .ToList()
              .Where(n => n.Description == adapterDescription)
              .SingleOrDefault();
          if (adapter != null)
          {
            success = adapter.EnableStatic(addresses, masks);
          }
          else
          {
            errMsg = "No network interfaces found meeting the description provided.";
            success = -1;
          }
        }
        catch (Exception error)
        {
          errMsg = error.Message;
          success = -1;
        }

        if (success == 0x80070057)
        {
          errMsg = "The Parameter is incorrect.";
        }

        // The signal sits after the try/catch, so the wait below also ends when the lookup or WMI
        // call failed.
        alertMe.Set();
      });

      alertMe.WaitOne();
      // Disposing is only done after WaitOne returns, when the task has already called Set.
      alertMe.Dispose();
      return success == 0 || success == 1;
    }

    /// <summary>
    /// Add a "nonstatic" static address to an adapter.(Set it after DHCP assigned it to our network icon).
    /// </summary>
    /// <param name="adapterDescription"></param>
    /// <param name="address"></param>
    /// <param name="mask"></param>
    /// <returns></returns>
    public bool AddStaticAddress(string adapterDescription, string address, string mask)
    {
      errMsg = "";
      long success = -1;
      AutoResetEvent alertMe = new AutoResetEvent(false);
      // Run this routine on a task, waiting till complete so
      // we make our call synchronously.
      Task.Run(() =>
      {
        try
        {
          // This reads the live IPv4 pairs before the WMI call. If the description matches no
          // interface, the dictionary is empty and only the new pair is written.
          Dictionary<string, string> currentIps = GetIpAddressesOnAdapterByDescription(adapterDescription);

          WMIHelper wmiNetworkAdapter = new WMIHelper("root\\CimV2");

          // get all of them
          NetworkAdapterConfiguration adapter =
              wmiNetworkAdapter
              .Query<NetworkAdapterConfiguration>()
              .ToList()
              .Where(n => n.Description == adapterDescription)
              .SingleOrDefault();

          if (adapter != null)
          {
            List<string> ips = new List<string>();
            List<string> nets = new List<string>();

            ips.AddRange(currentIps.Keys);
            nets.AddRange(currentIps.Values);

            ips.Add(address);
            nets.Add(mask);

            // EnableStatic replaces the adapter's address list with these arrays. That is why the
            // existing addresses must be included, or they would be dropped.
            success = adapter.EnableStatic(ips.ToArray(), nets.ToArray());

            ips.Clear();
            nets.Clear();
          }
          else
          {
            success = -1;
            errMsg = "No network interfaces found meeting the description provided.";
          }

        }
        catch (Exception error)
        {
          success = -1;
          errMsg = error.Message;
        }

        if (success == 0x80070057)
        {
          errMsg = "The Parameter is incorrect.";
        }

        alertMe.Set();
      });

      alertMe.WaitOne();
      alertMe.Dispose();
      return success == 0 || success == 1;
    }

    /// <summary>
    /// Add a "nonstatic" static address to an adapter.(Set it after DHCP assigned it to our network icon).
    /// </summary>
    /// <param name="adapterDescription"></param>
    /// <param name="address"></param>
    /// <param name="mask"></param>
    /// <returns></returns>
    public async Task<bool> AddStaticAddressAsync(string adapterDescription, string address, string mask)
    {
      errMsg = "";
      long success = -1;

      await Task.Run(() =>
      {
        // Unlike the synchronous version, this call sits outside the try. An exception from it
        // surfaces through the await instead of going into errMsg.
        Dictionary<string, string> currentIps = GetIpAddressesOnAdapterByDescription(adapterDescription);

        WMIHelper wmiNetworkAdapter = new WMIHelper("root\\CimV2");
        try
        {
          // get all of them
          NetworkAdapterConfiguration adapter =
              wmiNetworkAdapter
              .Query<NetworkAdapterConfiguration>()
              .ToList()
              .Where(n => n.Description == adapterDescription)
              .SingleOrDefault();

          if (adapter != null)
          {
            List<string> ips = new List<string>();
            List<string> nets = new List<string>();

            ips.AddRange(currentIps.Keys);
            nets.AddRange(currentIps.Values);

            ips.Add(address);
            nets.Add(mask);

            success = adapter.EnableStatic(ips.ToArray(), nets.ToArray());

            ips.Clear();
            nets.Clear();
          }
          else
          {
            success = -1;
            errMsg = "No network interfaces found meeting the description provided.";
          }
        }
        catch (Exception error)
        {
          success = -1;
          errMsg = error.Message;
        }

        if (success == 0x80070057)
        {
          errMsg = "The Parameter is incorrect.";
        }
      });
      return success == 0 || success == 1;
    }

    /// <summary>
    /// Helper for dialogs.
    /// Gets the nic description using the unique name.
    /// </summary>
    /// <param name="Name"></param>
    /// <param name="description"></param>
    /// <returns></returns>
    public bool GetNicDescriptionByName(string Name, out string description)
    {
      // Stays empty when false is returned. Because the lookup uses the default descriptor list,
      // the loopback pseudo-interface is never found by name here.
      description = "";
      Dictionary<string, string> adapterDescriptions = GetNetworkAdapterDescriptors();

      foreach (KeyValuePair<string, string> keyValue in adapterDescriptions)
      {
        if (keyValue.Key == Name)
        {
          description = keyValue.Value;
          return true;
        }
      }
      return false;
    }

    /// <summary>
    /// Maps each IPv4 address to its mask on the first interface whose Name matches; IPv6 entries
    /// are skipped. An unknown name yields an empty dictionary. The same address appearing twice
    /// would make Add throw.
    /// </summary>
    public Dictionary<string, string> GetIpAddressesOnAdapterByName(string adapterName)
    {
      Dictionary<string, string> ipAddrMask = new Dictionary<string, string>();
      foreach (NetworkInterface n in NetworkInterface.GetAllNetworkInterfaces())
      {
        if(n.Name == adapterName)
        {
          foreach(UnicastIPAddressInformation uip in n.GetIPProperties().UnicastAddresses)
          {
            if(uip.Address.AddressFamily == AddressFamily.InterNetwork)
            {
              ipAddrMask.Add(uip.Address.ToString(), uip.IPv4Mask.ToString());
            }
          }
          break;
        }
      }
      return ipAddrMask;
    }

    /// <summary>
    /// Same as the by-name lookup but matches on Description, the key the WMI methods above use.
    /// The set and add methods rely on it to build the list that EnableStatic rewrites.
    /// </summary>
    public Dictionary<string, string> GetIpAddressesOnAdapterByDescription(string adapterDescription)
    {
      Dictionary<string, string> ipAddrMask = new Dictionary<string, string>();
      foreach (NetworkInterface n in NetworkInterface.GetAllNetworkInterfaces())
      {
        if (n.Description == adapterDescription)
        {
          foreach (UnicastIPAddressInformation uip in n.GetIPProperties().UnicastAddresses)
          {
            if (uip.Address.AddressFamily == AddressFamily.InterNetwork)
            {
              ipAddrMask.Add(uip.Address.ToString(), uip.IPv4Mask.ToString());
            }
          }
          break;
        }
      }
      return ipAddrMask;
    }

    /// <summary>
    /// Keys are interface names and values are descriptions. An interface named exactly "Loopback
    /// Pseudo-Interface 1" is left out unless the flag is true. Two interfaces with the same name
    /// would make Add throw.
    /// </summary>
    public Dictionary<string, string> GetNetworkAdapterDescriptors(bool returnPsudoInterface = false)
    {
      Dictionary<string, string> adapterNames = new Dictionary<string, string>();
      foreach(NetworkInterface n in NetworkInterface.GetAllNetworkInterfaces())
      {
        if (returnPsudoInterface || !n.Name.Equals("Loopback Pseudo-Interface 1"))
          adapterNames.Add((string)n.Name.Clone(), (string)n.Description.Clone());
      }
      return adapterNames;
    }

    /// <summary>
    /// The WMIClass attribute ties this class to the WMI class named in it, and the Query calls
    /// above return instances of it. EnableStatic passes the instance itself to
    /// WMIMethod.ExecuteMethod.
    /// </summary>
    [WMIClass("Win32_NetworkAdapterConfiguration")]
    class NetworkAdapterConfiguration
    {
      public int Index { get; set; }
      public string Caption { get; set; }
      public string Description { get; set; }
      public uint IPConnectionMetric { get; set; }
      public uint InterfaceIndex { get; set; }
      public string WINSScopeID { get; set; }

      /// <summary>
      /// Enable a static IP address using the WMI method Enablestatic
      /// </summary>
      /// <param name="ip"></param>
      /// <param name="netmask"></param>
      /// <returns></returns>
      public long EnableStatic(string ip, string netmask)
      {
        // Returns -1 when the last member of the WMI result is not ReturnValue or cannot be
        // parsed.
        long response = -1;

        // The anonymous object's property names, IPAddress and SubnetMask, supply the WMI method's
        // in-parameters, each given as a one-element array. The result's last member is taken as
        // the return code.
        ExpandoObject result = WMIMethod.ExecuteMethod(this,
        new
        {
          IPAddress = new[] { ip },
          SubnetMask = new[] { netmask }
        });
        
        if (result.Last().Key == "ReturnValue")
        {
          try
          {
            // int.Parse cannot hold values above 2147483647, so such codes (for example
            // 2147942487, which is 0x80070057) come back as -1 here.
            response = int.Parse(result.Last().Value.ToString());
          }
          catch(Exception)
          {
            response = -1;
          }
        }
        
        return response;
      }
      /// <summary>
      /// Enable an array of static ip addresses and subnets using the WMI method Enablestatic
      /// </summary>
      /// <param name="addresses"></param>
      /// <param name="netmasks"></param>
      /// <returns></returns>
      public long EnableStatic(string[] addresses, string[] netmasks)
      {
        long response = -1;

        ExpandoObject result = WMIMethod.ExecuteMethod(this,
            new
            {
              IPAddress = addresses,
              SubnetMask = netmasks
            });

        if (result.Last().Key == "ReturnValue")
        {
          try
          {
            // long.Parse keeps large codes such as 0x80070057 (2147942487) intact, so the callers'
            // comparison against that value can match.
            response = long.Parse(result.Last().Value.ToString());
          }
          catch (Exception)
          {
            response = -1;
          }
        }

        return response;
      }
    }
  }
}
