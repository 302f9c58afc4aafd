// Stand-in for Microsoft.Management.Infrastructure, the Windows CIM client: the members that
// QueuePropertyBagMIProxy calls. A session answers for this computer from the print stand-in's folder
// (PRINT_STANDIN_DIR), for the print management classes under root/StandardCimv2: MSFT_Printer (key Name)
// is the folder queues/<Name>/, MSFT_PrinterProperty (keys PrinterName, PropertyName) a file in it,
// whose bytes are its Value.
using System;
using System.Collections.ObjectModel;
using System.IO;
using PrinterExtensionLib;

namespace Microsoft.Management.Infrastructure
{
	[Flags]
	public enum CimFlags
	{
		None = 0,
		Key = 1,
	}

	public class CimException : Exception
	{
		public CimException(string message) : base(message)
		{
		}
	}

	public class CimProperty
	{
		public string Name { get; private set; }
		public object Value { get; private set; }

		public static CimProperty Create(string name, object value, CimFlags flags)
		{
			return new CimProperty { Name = name, Value = value };
		}
	}

	public class CimPropertyCollection : KeyedCollection<string, CimProperty>
	{
		protected override string GetKeyForItem(CimProperty item)
		{
			return item.Name;
		}
	}

	public class CimInstance
	{
		internal readonly string ClassName;

		public CimInstance(string className, string namespaceName)
		{
			ClassName = className;
			CimInstanceProperties = new CimPropertyCollection();
		}

		public CimPropertyCollection CimInstanceProperties { get; private set; }
	}

	public class CimSession
	{
		public static CimSession Create(string computerName)
		{
			if (computerName != null)
			{
				throw new CimException("The stand-in reaches this computer only");
			}
			return new CimSession();
		}

		public CimInstance GetInstance(string namespaceName, CimInstance instanceId)
		{
			var keys = instanceId.CimInstanceProperties;
			if (namespaceName == "root/StandardCimv2" && instanceId.ClassName == "MSFT_Printer"
				&& Directory.Exists(StandInState.QueueDir((string)keys["Name"].Value)))
			{
				return instanceId;
			}
			if (namespaceName == "root/StandardCimv2" && instanceId.ClassName == "MSFT_PrinterProperty")
			{
				var path = Path.Combine(StandInState.QueueDir((string)keys["PrinterName"].Value), (string)keys["PropertyName"].Value);
				if (File.Exists(path))
				{
					var instance = new CimInstance(instanceId.ClassName, namespaceName);
					instance.CimInstanceProperties.Add(CimProperty.Create("Value", File.ReadAllBytes(path), CimFlags.None));
					return instance;
				}
			}
			throw new CimException("Not found: " + instanceId.ClassName);
		}
	}
}
