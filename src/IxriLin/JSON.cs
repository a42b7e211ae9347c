using System;
using System.Collections.Generic;
using System.Text;
using System.Reflection;
using System.Runtime.CompilerServices;
using IxriLin.Comet;

/// <summary>
/// IxriLin JSON module is implementation of JSON API.
/// </summary>
namespace IxriLin
{
	/// <summary>
	/// JSON interface for client-server communication.
	/// </summary>
	public static class JSON
	{
		/// <summary>
		/// Removes bad characters from string to format string.
		/// <para>Replaces "\t" with "\\t"</para>
		/// <para>Replaces "\n" with "\\n"</para>
		/// <para>Replaces "\r\\n" with "\\n"</para>
		/// </summary>
		/// <param name="parameter">String to modify.</param>
		/// <returns>Modified and ready to transfer string.</returns>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public static string Tidy(string parameter)
		{
			if (CometSettings.Base64Enabled)
			{
				return parameter.Replace("\t", "\\t").Replace("\r\n", "\\n").Replace("\n", "\\n");
			}
			else
			{
				return parameter.Replace("\t", "\\t").Replace("\r\n", "\\n").Replace("\n", "\\n");
			}
		}

		/// <summary>
		/// Escapes a string so it can be placed inside a double-quoted javascript string literal.
		/// </summary>
		private static string EscapeStringLiteral(string value)
		{
			// Backslashes are doubled before quotes are escaped; in the reverse order, the
			// backslash added for each quote would itself be doubled.
			string escaped = Tidy(value.Replace("\\", "\\\\").Replace("\"", "\\\""));
			return escaped.Replace("<", "\\u003c").Replace(">", "\\u003e").Replace("\u2028", "\\u2028").Replace("\u2029", "\\u2029");
		}

		/// <summary>
		/// Formats system Array class to javascript Array 
		/// </summary>
		/// <param name="parameter">Array to format</param>
		/// <returns>JSON</returns>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public static string ArrayTo(Array parameter)
		{
			var jsonData=new StringBuilder();
			jsonData.Append("[");
			var is_first = true;
			var is_valueType=false;
			var arrayType=parameter.GetType();
			// Elements of these primitive array types are written with plain ToString, which skips
			// the per-element type dispatch.
			if (arrayType == typeof(byte[]) || arrayType == typeof(int[]) || arrayType == typeof(double[]) || arrayType == typeof(decimal[]) || arrayType == typeof(float[]) || arrayType == typeof(long[]))
			{
				is_valueType = true;
			}
			foreach (object obj in parameter)
			{
				if (!is_first)
				{
					jsonData.Append(",");
				}
				else
				{
					is_first = false;
				}
				if (obj == null)
				{
					jsonData.Append("null");
				}
				else if (!is_valueType)
				{
					jsonData.Append(ValueTo(string.Empty, obj));
				}
				else
				{
					// A comma decimal separator from the current culture is changed to a dot, for
					// example "3,5" becomes "3.5".
					jsonData.Append(obj.ToString().Replace(",", "."));
				}
			}
			jsonData.Append("]");
			return jsonData.ToString();
		}

		/// <summary>
		/// Formats system DateTime class to javascript Date
		/// </summary>
		/// <param name="dt">DateTime to format</param>
		/// <returns>JSON</returns>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public static string DateTo(DateTime dt)
		{
			string parameterizedDate = "new Date(";

			parameterizedDate = parameterizedDate + dt.Year.ToString() + ", ";
			// Script months count from zero, so March (3) is written as 2.
			parameterizedDate = parameterizedDate + (dt.Month - 1).ToString() + ",";
			parameterizedDate = parameterizedDate + dt.Day.ToString() + ",";
			parameterizedDate = parameterizedDate + dt.Hour.ToString() + ",";
			parameterizedDate = parameterizedDate + dt.Minute.ToString() + ",";
			parameterizedDate = parameterizedDate + dt.Second.ToString() + ",";
			parameterizedDate = parameterizedDate + dt.Millisecond.ToString() + ")";
			return parameterizedDate;
		}

		/// <summary>
		/// Formats system class to javascript class.
		/// </summary>
		/// <param name="parameter">System object to format.</param>
		/// <returns>JSON</returns>
		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static string ValueTo(string fieldName, object parameter)
		{
			string res;
			if (parameter == null) return "null";
			Type t = parameter.GetType();
			// Enums are rejected; callers must cast them to an integer first.
			if (t.IsEnum) throw new Exception("You cannot serialize Enumeration, you have to cast it to integer");
			bool is_number = t == typeof(double) || t == typeof(byte) || t == typeof(int) || t == typeof(decimal) || t == typeof(long) || t == typeof(short) || t == typeof(float) || t == typeof(uint) || t == typeof(ulong) || t == typeof(ushort) || t == typeof(sbyte);
			if (t.IsGenericType)
			{
				res = GenericTo(t, parameter);
			}
			else if (t == typeof(string))
			{
				res = "\"" + EscapeStringLiteral(parameter.ToString()) + "\"";
			}
			else if (is_number)
			{
				// For example, 1234,5 in a comma-decimal culture is written as 1234.5; group
				// separators are not handled.
				res = parameter.ToString().Replace(",", ".");
			}
			else if (t == typeof(DateTime))
			{
				res = JSON.DateTo((DateTime)parameter);
			}
			else if (t == typeof(bool))
			{
				// Boolean.ToString gives "True" or "False", and script needs lowercase.
				res = parameter.ToString().ToLower();
			}
			else if (t.IsArray)
			{
				if (fieldName != string.Empty)
				{
					string type = t.Name.Replace("[]", string.Empty).Replace("[", string.Empty);
					if (t == typeof(string[]) || t == typeof(DateTime[]) || t == typeof(int[]) || t == typeof(long[]) || t == typeof(double[]) || t == typeof(decimal[]) || t == typeof(bool[]) || t == typeof(short[]))
					{
						// For primitive arrays the first letter is lowercased and int, short and
						// double are blanked out, so "Int32" becomes "32" and "Double" becomes
						// empty.
						type = type[0].ToString().ToLower() + type.Substring(1, type.Length - 1);
						type = type.Replace("int", string.Empty);
						type = type.Replace("short", string.Empty);
						type = type.Replace("double", string.Empty);
					}
					// When the field has a name, a member "name___type" holding the type text is
					// added after the array text, in the same object.
					res = ArrayTo((Array)parameter) + ",\"" + EscapeStringLiteral(fieldName) + "___type\":\"" + type + "\"";
				}
				else
				{
					res = ArrayTo((Array)parameter);
				}
			}
			else if (t == typeof(Guid))
			{
				res = "\"" + parameter.ToString() + "\"";
			}
			else
			{
				res = ClassTo(parameter);
			}
			return res;
		}

		/// <summary>
		/// Formats system class to javascript class.
		/// </summary>
		/// <param name="parameter">System object to format.</param>
		/// <returns>JSON</returns>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public static string ClassTo(object parameter)
		{
			if (parameter == null) return "null";
			StringBuilder jsonData = new StringBuilder();
			jsonData.Append("{");
			Type pType = parameter.GetType();
			if (pType.IsGenericType) return GenericTo(pType, parameter);
			// Only instance members: a static member of the class's own type (TimeSpan.Zero,
			// char.MaxValue) would be written again without end.
			PropertyInfo[] pProps = pType.GetProperties(BindingFlags.Public | BindingFlags.Instance);
			bool is_first = true;
			bool processed = false;
			foreach (PropertyInfo pProp in pProps)
			{
				object value = null;
				try
				{
					value = pProp.GetValue(parameter, null);
				}
				catch (Exception) { }
				// Generic members are visited even when null, because GenericTo turns a null list
				// or dictionary into "[]".
				if (value != null || pProp.PropertyType.IsGenericType)
				{
					if (!is_first)
					{
						jsonData.Append(",");
					}
					else
					{
						is_first = false;
					}
					if (!pProp.PropertyType.IsGenericType)
					{
						jsonData.Append("\"" + pProp.Name + "\":");
						jsonData.Append(ValueTo(pProp.Name, value));
					}
					else
					{
						string res = GenericTo(pProp.PropertyType, value);
						if (res != string.Empty)
						{
							jsonData.Append("\"" + pProp.Name + "\":" + res);
							processed = true;
						}
						else
						{
							// An empty generic result resets is_first, so the next member is
							// written without a comma before it, even if earlier members were
							// already written.
							is_first = true;
						}
					}
				}
			}
			FieldInfo[] pFields = pType.GetFields(BindingFlags.Public | BindingFlags.Instance);
			foreach (FieldInfo pField in pFields)
			{
				object value = null;
				try
				{
					value = pField.GetValue(parameter);
				}
				catch (Exception) { }
				if (value != null || pField.FieldType.IsGenericType)
				{
					if (!is_first)
					{
						jsonData.Append(",");
					}
					else
					{
						is_first = false;
					}
					if (!pField.FieldType.IsGenericType)
					{
						jsonData.Append("\"" + pField.Name + "\":");
						jsonData.Append(ValueTo(pField.Name, value));
					}
					else
					{
						string res = GenericTo(pField.FieldType, value);
						if (res != string.Empty)
						{
							jsonData.Append("\"" + pField.Name + "\":" + res);
							processed = true;
						}
						else
						{
							is_first = true;
						}
					}
				}
			}


			// After a generic member a trailing comma is added before the closing brace whenever
			// the text is longer than "{}".
			if (processed && jsonData.Length > 2)
			{
				jsonData.Append(",");
			}

			jsonData.Append("}");
			return jsonData.ToString();
		}

		/// <summary>
		/// Formats system class to javascript class.
		/// </summary>
		/// <param name="type">Type of the object.</param>
		/// <param name="value">System object to format.</param>
		/// <returns>JSON</returns>
		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static string GenericTo(Type type, object value)
		{
			if (type == null) return string.Empty;
			if (type.FullName == null) return string.Empty;
			// Nullable types give an empty string, and the callers then leave the member out.
			if (type.FullName.Contains("Nullable")) return string.Empty;
			Type[] typeArgs = type.GetGenericArguments();
			string jsonData = string.Empty;
			if (value != null)
			{
				Type valueType = value.GetType();
				if (typeArgs.Length == 1)
				{
					// A collection with one type argument is serialized through its ToArray
					// method; without one it becomes "[]".
					var toArrayMethod = valueType.GetMethod("ToArray");
					if (toArrayMethod != null)
					{
						object arr = toArrayMethod.Invoke(value, null);
						jsonData += ArrayTo((Array)arr);
					}
					else
					{
						jsonData = "[]";
					}
				}
				else
				{
					jsonData += "[";
					
					var keysProp=valueType.GetProperty("Keys");
					var valsProp=valueType.GetProperty("Values");
					if (keysProp != null && valsProp != null)
					{
						object keysObj = keysProp.GetValue(value, null);
						object valsObj = valsProp.GetValue(value, null);
						
						// Keys and values are copied into typed arrays of the same Count, so the
						// same index pairs each key with its value.
						var count = (int)(keysObj.GetType().GetProperty("Count").GetValue(keysObj, null));
						Array keysArr = Array.CreateInstance(typeArgs[0], count);
						MethodInfo copyToMethod = keysObj.GetType().GetMethod("CopyTo");
						copyToMethod.Invoke(keysObj, new object[] { keysArr, 0 });
						
						count = (int) (valsObj.GetType().GetProperty("Count").GetValue(valsObj, null));
						Array valsArr = Array.CreateInstance(typeArgs[1],count);
						copyToMethod=valsObj.GetType().GetMethod("CopyTo");
						copyToMethod.Invoke(valsObj,new object[]{valsArr,0});
						
						for(var i=0;i<keysArr.Length;i++)
						{
							if (i != 0) jsonData += ",";
							object key = keysArr.GetValue(i);
							// String, DateTime and Guid keys are written as values, while other keys use
							// plain ToString.
							string keyText = key is string || key is DateTime || key is Guid ? ValueTo(string.Empty, key) : key.ToString();
							// Each pair is written as {"IxriLinKey":k,"IxriLinValue":v}.
							jsonData += "{\"IxriLinKey\":" + keyText + ",\"IxriLinValue\":" + ValueTo(key.ToString(), valsArr.GetValue(i)) + "}";
						}
						jsonData += "]";
					}
					else
					{
						jsonData = "[]";
					}
				}
			}
			else
			{
				if (typeArgs.Length == 1)
				{
					jsonData = "[]";
				}
				else
				{
					jsonData = "[]";
				}
			}
			return jsonData;
		}

		/// <summary>
		/// Formats C#/VB.NET Method to javascript array which has next structure: 
		/// <para>First element is <see cref="String">string</see> that represents name of method,</para>
		/// <para>other elements are serialized parameters of method</para>
		/// </summary>
		/// <param name="methodName">Name of method to format.</param>
		/// <param name="parameters">Method parameters.</param>
		/// <returns>JSON String array.</returns>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public static string Method(string methodName, params object[] parameters)
		{
			// The result is call text such as f(1,"a"), not an array; a null parameters argument
			// throws at the foreach.
			string res = methodName + "(";
			bool is_first = true;
			foreach (object obj in parameters)
			{
				if (!is_first)
				{
					res += ",";
				}
				else
				{
					is_first = false;
				}
				res += ValueTo(string.Empty, obj);
			}
			res += ")";
			return res;
		}

		/// <summary>
		/// Formats C#/VB.NET Method to javascript array which has next structure: 
		/// <para>First element is <see cref="String">string</see> that represents name of method,</para>
		/// <para>other elements are serialized parameters of method</para>
		/// </summary>
		/// <param name="methodName">Name of method to format.</param>
		/// <param name="parameters">Method parameters.</param>
		/// <returns>JSON String array.</returns>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public static string Method(ref string control,ref string methodName, params object[] parameters)
		{
			string res = methodName + "(";
			if (parameters == null)
			{
				return res+")";
			}
			bool is_first = true;
			foreach (object obj in parameters)
			{
				if (!is_first)
				{
					res += ",";
				}
				else
				{
					is_first = false;
				}
				// Objects that implement IVISUALJSON write their own text through json().
				if (obj.GetType().GetInterface("IVISUALJSON") == typeof(IVISUALJSON))
				{
					res += ((IVISUALJSON)obj).json();
				}
				else
				{
					res += ValueTo(string.Empty, obj);
				}
			}
			res += ")";
			return res;
		}
		
		/// <summary>
		/// Formats C#/VB.NET Method to javascript array which has next structure: 
		/// <para>First element is <see cref="String">string</see> that represents name of method,</para>
		/// <para>Second element is <see cref="String">string</see> parameter or class serialized to JSON-Like string</para>
		/// </summary>
		/// <param name="methodName">Name of method to format.</param>
		/// <param name="parameter">Method parameters.</param>
		/// <returns>JSON String array.</returns>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public static string Method(string methodName, string parameter)
		{
			// Wrapping the string in an object array sends it through the params overload as a
			// single argument.
			return Method(methodName, new object[]{parameter});
		}

		/// <summary>
		/// Formats C#/VB.NET Method to javascript array which has next structure: 
		/// <para>First element is <see cref="String">string</see> that represents name of method,</para>
		/// <para>Second element is <see cref="System.Collections.Generic.List">System.Collections.Generic.List</see> parameter serialized to JSON-Like string</para>
		/// </summary>
		/// <param name="methodName">Name of method to format.</param>
		/// <param name="parameter">Method parameters.</param>
		/// <typeparam name="TK">Type of parameter <see cref="System.Collections.Generic.List">System.Collections.Generic.List</see>.</typeparam>
		/// <returns>JSON String array.</returns>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public static string Method<TK>(string methodName, List<TK> parameter)
		{
			return Method(methodName, new object[] { parameter });
		}

		/// <summary>
		/// Formats C#/VB.NET Method to javascript array which has next structure: 
		/// <para>First element is <see cref="String">string</see> that represents name of method,</para>
		/// <para>Second element is <see cref="System.Collections.Generic.Dictionary">System.Collections.Generic.Dictionary</see> parameter serialized to JSON-Like string</para>
		/// </summary>
		/// <param name="methodName">Name of method to format.</param>
		/// <param name="parameter">Method parameters.</param>
		/// <typeparam name="TK">Type of parameter key in <see cref="System.Collections.Generic.Dictionary">System.Collections.Generic.Dictionary</see>.</typeparam>
		/// <typeparam name="TV">Type of parameter value in <see cref="System.Collections.Generic.Dictionary">System.Collections.Generic.Dictionary</see>.</typeparam>
		/// <returns>JSON String array.</returns>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public static string Method<TK, TV>(string methodName, Dictionary<TK, TV> parameter)
		{
			return Method(methodName, new object[] { parameter });
		}

		/// <summary>
		/// Formats C#/VB.NET Method to javascript array which has next structure: 
		/// <para>First element is <see cref="String">string</see> that represents name of method,</para>
		/// <para>Second element is <see cref="System.Array">System.Array</see> parameter serialized to JSON-Like string</para>
		/// </summary>
		/// <param name="methodName">Name of method to format.</param>
		/// <param name="parameter">Method parameters.</param>
		/// <returns>JSON String array.</returns>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public static string Method(string methodName, Array parameter)
		{
			return Method(methodName, new object[] { parameter });
		}
	}
}
