/*
 * Holds one license key, an optional id, and the device it is bound to.
 */
namespace SyleLio.Data;

public class LicenseKey{
	public uint? Id{ get; set; }
	public string Value{ get; init; }
	public string HardwareId{ get; set; }

}
