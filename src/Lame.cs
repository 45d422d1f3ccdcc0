/*
 * Reports whether the native LAME MP3 library can be loaded, and which version it is, by calling
 * its get_lame_version export through P/Invoke. Both properties catch every failure, log it, and
 * return "0" or false rather than throwing.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using log4net;

namespace Trunking_Recorder
{
    internal class Lame   
    {
        public const string libname = "libmp3lame.64.dll";

        /// <summary>
        /// Cdecl export that returns a pointer to an ANSI string, which is read with
        /// Marshal.PtrToStringAnsi.
        /// </summary>
        [DllImport(libname, CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr get_lame_version();

        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public static string GetVersion
        {
            get
            {
                string result;
                try
                {
                    result = Marshal.PtrToStringAnsi(get_lame_version()); //this will fail with a dllnotfound if missing library file
                }
                catch (DllNotFoundException ex)
                {
                    log.Error(string.Format("LAME MP3 Encoder not found. '{0}' Error:'{1}'", libname, ex));
                    return "0";
                }
                catch (Exception ex)
                {
                    log.Error(string.Format("Unable to determine version of LAME MP3 Encoder. '{0}' Error:'{1}'", libname, ex));
                    return "0";
                }
                return result;
            }
        }

        /// <summary>
        /// Makes the same native call and discards the string. Any exception at all counts as not
        /// installed.
        /// </summary>
        public static bool IsInstalled
        {
            get
            {
                try
                {
                    //this will fail with a dllnotfound if missing library file
                    Marshal.PtrToStringAnsi(get_lame_version());
                }
                catch (Exception ex)
                {
                    log.Error(string.Format("LAME MP3 Encoder is not installed. '{0}' Error:'{1}'", libname, ex));
                    return false;
                }
                return true;
            }
        }
    }
}
