namespace Utils.UAParser
{
  /// <summary>
  /// What a parse gives: the input string and the OS, device and user agent found in it.
  /// </summary>
  public interface IUAParserOutput
  {
    string String { get; }
    OS OS { get; }
    Device Device { get; }
    UserAgent UserAgent { get; }
  }

  /// <summary>
  /// Parses user-agent strings with the ua-parser rules of the UAParser package.
  /// </summary>
  public sealed class Parser
  {
    private readonly global::UAParser.Parser _parser;

    private Parser(global::UAParser.Parser parser)
    {
      _parser = parser;
    }

    public static Parser GetDefault() => new Parser(global::UAParser.Parser.GetDefault());

    public ClientInfo Parse(string uaString)
    {
      var info = _parser.Parse(uaString ?? string.Empty);
      return new ClientInfo(uaString,
        new OS(info.OS.Family, info.OS.Major, info.OS.Minor, info.OS.Patch, info.OS.PatchMinor),
        new Device(info.Device.Family, info.Device.Brand, info.Device.Model),
        new UserAgent(info.UA.Family, info.UA.Major, info.UA.Minor, info.UA.Patch));
    }
  }
}
