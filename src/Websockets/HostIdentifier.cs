/*
 * Plain data holder with one settable string property and no behavior.
 */
namespace Websockets
{
  public class HostIdentifier
  {
    /// <summary>
    /// Null until assigned; setter accepts any string without checks.
    /// </summary>
    public string SessionHostResourceId { get; set; }
  }
}
