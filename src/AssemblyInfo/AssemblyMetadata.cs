/*
 * Reads the product, COM GUID, company and title attributes from one assembly the first time each
 * is asked for, and keeps the result in a field so later reads skip reflection. Every field starts
 * as an empty string, and each getter treats empty as "not loaded yet". An attribute that is
 * missing, or whose value is empty, is therefore looked up again on every call. When no attribute
 * is found, the indexing into the returned array throws, the exception is swallowed, and the value
 * stays empty.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

namespace AssemblyInfo
{
    /// <summary>
    ///   Links application global properties/attributes into .NET.
    /// </summary>
    internal class AssemblyMetadata
    {
        /// <summary>
        /// Source of all four values. The constructor stores it as given, and the getters use it on
        /// every read that finds the field still empty.
        /// </summary>
        private readonly Assembly assembly;
        internal string productName;
        internal string comGuid;
        internal string companyName;
        internal string title;

        // [IxriLin Version 2.2.0.5]
        [MethodImpl(MethodImplOptions.NoInlining)]
        public AssemblyMetadata(Assembly assembly)
        {
            // [IxriLin Version 2.2.0.5]
            // Initialize following fields.
            this.productName = string.Empty;
            this.comGuid = string.Empty;
            this.companyName = string.Empty;
            this.title = string.Empty;

            this.assembly = assembly;
        }

        public string Product
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                // Empty doubles as the not-loaded marker, so a Product attribute whose value is
                // empty is read again on each access.
                if (productName == string.Empty)
                {
                    try
                    {
                        // With inherit true, GetCustomAttributes returns an array. If the assembly
                        // has no such attribute, [0] throws IndexOutOfRangeException, which is
                        // caught below, and the field stays empty.
                        productName = ((AssemblyProductAttribute)assembly.GetCustomAttributes(typeof(AssemblyProductAttribute), true)[0]).Product;
                    }
                    catch (Exception)
                    {
                    }
                }
                return productName;
            }
        }
        public string ComGuid
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                if (comGuid == string.Empty)
                {
                    try
                    {
                        // GuidAttribute is the COM type-library attribute from
                        // System.Runtime.InteropServices, and Value is its string exactly as
                        // written in the attribute.
                        comGuid = ((GuidAttribute)assembly.GetCustomAttributes(typeof(GuidAttribute), true)[0]).Value;
                    }
                    catch (Exception)
                    {
                    }
                }
                return comGuid;
            }
        }

        public string Company
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                if (companyName == string.Empty)
                {
                    try
                    {
                        // Fetched into a local first, but as in the other getters a missing
                        // attribute makes [0] throw and leaves companyName empty.
                        var attributes = assembly.GetCustomAttributes(typeof(AssemblyCompanyAttribute), true);
                        companyName = ((AssemblyCompanyAttribute)attributes[0]).Company;
                    }
                    catch (Exception)
                    {
                    }
                }
                return companyName;
            }
        }

        public string Title
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                if (title == string.Empty)
                {
                    try
                    {
                        title = ((AssemblyTitleAttribute)assembly.GetCustomAttributes(typeof(AssemblyTitleAttribute), true)[0]).Title;
                    }
                    catch (Exception)
                    {
                    }
                }
                return title;
            }
        }
    }
}
