/*
 * Walks a dot-separated property path on an object by reflection and returns either the value at
 * its end or the type declared there. Each method keeps the split of the last path it was given in
 * its own pair of fields, so repeated calls with the same path skip the split.
 */
using System;
using System.Reflection;

namespace Dorveren.MobileX.Common
{
	public class PropertyRetriever
	{
		private string _pathString_GetPathValue = "";
		private string[] _pathPropertyArray_GetPathValue;
		public object GetPathValue(object item, string pathString)
		{
			Type itemType = item.GetType();

			if (pathString != _pathString_GetPathValue)
			{
				_pathPropertyArray_GetPathValue = pathString.Split('.');
				_pathString_GetPathValue = pathString;
			}

			object itemValue = item;
			foreach (string pathProperty in _pathPropertyArray_GetPathValue)
			{
				PropertyInfo pi = itemType.GetRuntimeProperty(pathProperty);
				// The next name is looked up on the declared property type, not on the runtime
				// type of the value just read. A name that isn't found gives a null PropertyInfo,
				// and this line then throws. For example, "Address.City" reads Address and then
				// City.
				itemValue = pi.GetValue(itemValue, null);
				itemType = pi.PropertyType;
			}

			return itemValue;
		}

		private string _pathString_GetPathType = "";
		private string[] _pathPropertyArray_GetPathType;
		public Type GetPathType(object item, string pathString)
		{
			Type itemType = item.GetType();


			if (pathString != _pathString_GetPathType)
			{
				_pathPropertyArray_GetPathType = pathString.Split('.');
				_pathString_GetPathType = pathString;
			}

			foreach (string pathProperty in _pathPropertyArray_GetPathType)
			{
				// Only declared types are followed, so no value is read and an intermediate null
				// value does not matter here.
				itemType = itemType.GetRuntimeProperty(pathProperty).PropertyType;
			}

			return itemType;
		}
	}
}
