/*
 * Wraps an arbitrary cached value together with the GUIDs it depends on.
 * ItemCache.FindGuidsInValue finds those GUIDs once, in the source given at construction, and
 * GetGuidsItemDependsOn returns the stored array.
 */
using System.Collections;
using System.Xml;
using System;

namespace Aras.IOME
{
	[Serializable]
	public class CacheableContainer : ICacheable
	{
		internal CacheableContainer(object value, string dependenciesSource)
		{
			this.value = value;
			this.dependencies = GetDependencies(dependenciesSource);
		}
		internal CacheableContainer(object value, XmlElement dependenciesSource)
		{
			this.value = value;
			this.dependencies = GetDependencies(dependenciesSource);
		}
		internal CacheableContainer(object value, ICacheable dependenciesSource)
		{
			this.value = value;
			this.dependencies = GetDependencies(dependenciesSource);
		}
		internal CacheableContainer(object value, bool dependenciesSource)
		{
			this.value = value;
			this.dependencies = GetDependencies(dependenciesSource);
		}
		internal CacheableContainer(object value, Int32 dependenciesSource)
		{
			this.value = value;
			this.dependencies = GetDependencies(dependenciesSource);
		}
		internal CacheableContainer(object value, ArrayList dependenciesSource)
		{
			this.value = value;
			this.dependencies = GetDependencies(dependenciesSource);
		}

		private object value;
		public object Content
		{
			get { return this.value; }
		}

		string[] dependencies;

		/// <summary>
		/// Every constructor overload passes its source here as object, so the overloads differ
		/// only in the static type they accept. GUIDs are gathered as Hashtable keys, so duplicates
		/// collapse, and the array order follows Hashtable enumeration.
		/// </summary>
		private static string[] GetDependencies(object source)
		{
			Hashtable guids = new Hashtable();
			ItemCache.FindGuidsInValue(source, guids);
			int i = 0;
			string[] ret = new string[guids.Count];
			foreach (string guid in guids.Keys)
			{
				ret[i] = guid;
				i++;
			}
			return ret;
		}

		public string[] GetGuidsItemDependsOn()
		{
			return this.dependencies;
		}
	}
}
