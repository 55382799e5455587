using System.Linq;

namespace Utils.UAParser
{
  public sealed class Device
  {
    public Device(string family, string brand, string model)
    {
      // family must not be null. brand and model may be null, and then they stay null.
      Family = family.Trim();
      if (brand != null) Brand = brand.Trim();
      if (model != null) Model = model.Trim();
    }

    /// <summary>
    /// Indicates whether or not this device is a well-known spider (i.e. a web crawler).
    /// </summary>
    public bool IsSpider => "Spider".Equals(Family, System.StringComparison.OrdinalIgnoreCase);

    public string Brand { get; private set; }

    public string Family { get; private set; }

    public string Model { get; private set; }

    public override string ToString() => Family;
  }

  public sealed class OS
  {
    public OS(string family, string major, string minor, string patch, string patchMinor)
    {
      Family = family;
      Major = major;
      Minor = minor;
      Patch = patch;
      PatchMinor = patchMinor;
    }

    public string Family { get; private set; }

    public string Major { get; private set; }

    public string Minor { get; private set; }

    public string Patch { get; private set; }

    public string PatchMinor { get; private set; }

    public override string ToString()
    {
      // Empty parts are skipped rather than left as gaps, so major "10", minor null and patch "2"
      // give "Windows 10.2". With no parts, only Family is returned.
      var version = VersionString.Format(Major, Minor, Patch, PatchMinor);

      return Family + (!string.IsNullOrEmpty(version) ? " " + version : null);
    }
  }

  public sealed class UserAgent
  {
    public UserAgent(string family, string major, string minor, string patch)
    {
      Family = family;
      Major = major;
      Minor = minor;
      Patch = patch;
    }

    public string Family { get; private set; }

    public string Major { get; private set; }

    public string Minor { get; private set; }

    public string Patch { get; private set; }

    public override string ToString()
    {
      var version = VersionString.Format(Major, Minor, Patch);

      return Family + (!string.IsNullOrEmpty(version) ? " " + version : null);
    }
  }

  static class VersionString
  {
    /// <summary>
    /// Joins the non-empty parts with dots, so ("1", "", "3") gives "1.3".
    /// </summary>
    public static string Format(params string[] parts)
    {
      return string.Join(".", parts.Where(v => !string.IsNullOrEmpty(v)).ToArray());
    }
  }

  /// <summary>
  /// Holds the input string together with its OS, device and user agent results, and any of these
  /// may be null.
  /// </summary>
  public class ClientInfo : IUAParserOutput
  {
    /// <summary>
    /// The string consumed to produce the information. 
    /// </summary>
    public string String { get; private set; }

    /// <summary>
    /// The OS information, if parsed.
    /// </summary>
    public OS OS { get; private set; }

    /// <summary>
    /// The device (target) information, if parsed.
    /// </summary>
    public Device Device { get; private set; }

    /// <summary>
    /// The user agent (source) information, if parsed.
    /// </summary>
    public UserAgent UserAgent => UA;

    /// <summary>
    /// UserAgent returns this same value.
    /// </summary>
    public UserAgent UA { get; private set; }

    /// <summary>
    /// Creates a new <see cref="T:Utils.UAParser.ClientInfo" /> containing the specified
    /// information.
    /// </summary>
    /// <param name="inputString">String whence the information was extracted</param>
    /// <param name="os">OS information</param>
    /// <param name="device">Device information</param>
    /// <param name="userAgent">User Agent information</param>
    public ClientInfo(string inputString, OS os, Device device, UserAgent userAgent)
    {
      String = inputString;
      OS = os;
      Device = device;
      UA = userAgent;
    }

    /// <summary>
    /// A null member prints as empty text, which leaves doubled spaces.
    /// </summary>
    public override string ToString() => string.Format("{0} {1} {2}", OS, Device, UA);
  }
}
