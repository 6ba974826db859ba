/*
 * Holds one signature record with a name, numeric type, depth, severity, description and an
 * untyped criteria list, all exposed as read-write properties. The constructor sets only name,
 * type and a new identifier.
 */
using System;
using System.Collections;

namespace Hydra
{
	public class Signature
	{
		private Guid signatureId;
		private string name;
		private string fileChecksum;
		private string filename;
		private string description;
		private int type;
		private int depth;
		private int severity;
		/// <summary>
		/// Starts empty, but the setter can swap in any list, including null.
		/// </summary>
		private ArrayList criteria = new ArrayList();
		
		public Signature(string name, int type)
		{
			try
			{		
				// An empty name becomes "Signature". A null name throws here, and the empty catch
				// leaves name, type and SignatureId unset.
				if (name.Length > 0)
				{
					this.name = name;
				}
				else
				{
					this.name = "Signature";
				}
				this.type = type;
				this.signatureId = Guid.NewGuid();
			}
			catch
			{
			}
		}

		public Guid SignatureId
		{
			get{return signatureId;}
			set{signatureId = value;}
		}
		public string Name
		{
			get{return name;}
			set{name = value;}
		}
		
		public string Filename
		{
			get{return filename;}
			set{filename = value;}
		}
		public string Description
		{
			get{return description;}
			set{description = value;}
		}
		public int Type
		{
			get{return type;}
			set{type = value;}
		}
		
		public int Severity
		{
			get{return severity;}
			set{severity = value;}
		}
		public int Depth
		{
			get{return depth;}
			set{depth = value;}
		}
		public ArrayList Criteria
		{
			get{return criteria;}
			set{criteria = value;}
		}
		
	}
}
