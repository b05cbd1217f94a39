// Stand-in for the ORMi WMI library (NuGet does not serve it here), written from its callers
// (Tools.NicConfiguration). Query<T>() builds Win32_NetworkAdapterConfiguration objects from this
// machine's network interfaces; WMIMethod.ExecuteMethod checks EnableStatic's arguments as WMI does and
// returns WMI's ReturnValue for them. Nothing on the machine is changed.
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace ORMi
{
  [AttributeUsage(AttributeTargets.Class)]
  public class WMIClass : Attribute
  {
    public string Name;
    public WMIClass(string name) { Name = name; }
  }

  public class WMIHelper
  {
    public string Scope;
    public WMIHelper(string scope) { Scope = scope; }

    public IEnumerable<T> Query<T>()
    {
      WMIClass cls = typeof(T).GetCustomAttribute<WMIClass>();
      if (cls == null || cls.Name != "Win32_NetworkAdapterConfiguration")
        throw new NotSupportedException("Invalid class");
      List<T> list = new List<T>();
      int index = 0;
      foreach (NetworkInterface n in NetworkInterface.GetAllNetworkInterfaces())
      {
        T item = (T)Activator.CreateInstance(typeof(T), true);
        Set(item, "Index", index);
        Set(item, "Caption", "[" + index.ToString("00000000") + "] " + n.Description);
        Set(item, "Description", n.Description);
        IPv4InterfaceProperties v4 = n.Supports(NetworkInterfaceComponent.IPv4) ? n.GetIPProperties().GetIPv4Properties() : null;
        if (v4 != null) Set(item, "InterfaceIndex", (uint)v4.Index);
        list.Add(item);
        index++;
      }
      return list;
    }

    static void Set(object o, string name, object value)
    {
      PropertyInfo p = o.GetType().GetProperty(name);
      if (p != null && p.CanWrite) p.SetValue(o, Convert.ChangeType(value, p.PropertyType));
    }
  }

  public static class WMIMethod
  {
    public const uint ParameterIncorrect = 0x80070057, InvalidSubnetMask = 66, InvalidIPAddress = 70;

    // The WMI method called is the caller's own method name (EnableStatic).
    public static ExpandoObject ExecuteMethod(object obj, object parameters, [CallerMemberName] string method = "")
    {
      if (method != "EnableStatic") throw new NotSupportedException("Method not found: " + method);
      string[] ips = parameters?.GetType().GetProperty("IPAddress")?.GetValue(parameters) as string[];
      string[] masks = parameters?.GetType().GetProperty("SubnetMask")?.GetValue(parameters) as string[];
      uint ret = 0;
      if (ips == null || masks == null || ips.Length == 0 || ips.Length != masks.Length)
        ret = ParameterIncorrect;
      else if (!ips.All(a => ToUInt(a).HasValue))
        ret = InvalidIPAddress;
      else if (!masks.All(IsMask))
        ret = InvalidSubnetMask;
      IDictionary<string, object> result = new ExpandoObject();
      result["ReturnValue"] = ret;
      return (ExpandoObject)result;
    }

    // A dotted-quad IPv4 address as a number, or null.
    static uint? ToUInt(string s)
    {
      IPAddress a;
      if (s == null || s.Split('.').Length != 4 || !IPAddress.TryParse(s, out a) || a.AddressFamily != AddressFamily.InterNetwork)
        return null;
      byte[] b = a.GetAddressBytes();
      return (uint)b[0] << 24 | (uint)b[1] << 16 | (uint)b[2] << 8 | b[3];
    }

    // Ones followed by zeros, not all zeros.
    static bool IsMask(string s)
    {
      uint? m = ToUInt(s);
      return m.HasValue && m.Value != 0 && ((~m.Value + 1) & ~m.Value) == 0;
    }
  }
}
