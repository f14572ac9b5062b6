/*
 * Product record read from the license service's JSON: its name, its validity window and its
 * issued keys. Both dates default to midnight today.
 */
using System;
using System.Collections.Generic;

namespace SyleLio.Data;

public class Product
{
	public uint Id{ get; set; } = 0xFFFF_FFFF;
	public int? Number{ get; set; }
	public string Name{ get; set; } = "Name";
	public string Description{ get; set; }
	public DateTime StartDateTime{ get; set; } = DateTime.Today;
	public DateTime ExpiryDateTime{ get; set; } = DateTime.Today;
	public List<LicenseKey> Keys{ get; set; } = new();
}
