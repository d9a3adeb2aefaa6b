using System;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using Microsoft.Win32;
using System.IO;

namespace Install
{
    class Program
    {
        static void Main(string[] args)
        {
            // All folders derive from the working directory, so the tool must be started from the
            // application folder.
            string consoleDir = Environment.CurrentDirectory;

            /* save path for applications */
            Console.WriteLine("Current directory: {0}",
                                                        SaveOrDie("ADSP", consoleDir));
            /* save include directory for later use */
            string incDir = System.IO.Path.GetDirectoryName(consoleDir) + "\\include";
            Console.WriteLine("Include Path     : {0}", SaveOrDie("ADSP_INC", incDir));
            /* save filter path */
            string filterDir = System.IO.Path.GetDirectoryName(consoleDir) + "\\filters";
            Console.WriteLine("Filter Path      : {0}", SaveOrDie("ADSP_FILTERS", filterDir));
            /* save image (and USRP device) directory for later use */
            string usrpImgDir = System.IO.Path.GetDirectoryName(consoleDir) + "\\images\\usrp";
            Console.WriteLine("USRP Image Path  : {0}",
                                                        SaveOrDie("UHD_PKG_PATH", usrpImgDir));

            /* add application path to PATH variable */
            PathOrDie(consoleDir);

            /* prevent terminal window from closing */
            Console.ReadKey();
        }

        /// <summary>
        /// Returns true only when the registry Path was rewritten; the new folder is put first so
        /// it is searched before existing entries.
        /// </summary>
        static bool SetPath(string folder)
        {
            // system environment keys are contained in the registry, found under the following root
            RegistryKey root = Registry.LocalMachine;
            // the key path is as follows
            string keyPath = "SYSTEM\\CurrentControlSet\\Control\\Session Manager\\Environment";
            // open the path key for reading
            RegistryKey path = root.OpenSubKey(keyPath, false);
            // read the current path value
            string value = path.GetValue("Path").ToString();
            // close the key
            path.Close();

            // A missing Path value throws on ToString before this check; only an existing empty
            // value reaches here.
            if (string.IsNullOrEmpty(value))
            {
                // if path is empty set it to the new value
                value = folder;
            }
            else
            {
                // Whole entries are compared without regard to case, as Windows treats folder names.
                if (!value.Split(';').Any(entry => string.Equals(entry, folder, StringComparison.OrdinalIgnoreCase)))
                {
                    // if folder is not already in there, add folder
                    value = string.Format("{0};{1}", folder, value);
                }
                else
                {
                    // get the position of folder
                    int pos = value.IndexOf(folder);

                    // make sure folder was found
                    if (pos != -1)
                    {
                        // check that the whole of folder fits in the value
                        if (pos + folder.Length > value.Length)
                        {
                        }
                        else if (value.Substring(pos, folder.Length).ToLower() == folder.ToLower())
                        {
                            // the path already exists in the path variable so we are done
                            return false;

                        }

                    }
                    else
                    {
                        // the path already exists in the path variable so we are done
                        return false;
                    }
                }
            }

            // now write a new value for this key
            path = root.OpenSubKey(keyPath, true);
            // write the new value for this key
            path.SetValue("Path", value, RegistryValueKind.ExpandString);
            // close the key
            path.Close();

            return true;
        }

        static void PathOrDie(string path)
        {
            Console.WriteLine("{0} will be added to path", path);
            if (SetPath(path))
                Console.WriteLine("Path was added");
            else
                Console.WriteLine("Path cannot be added");
        }

        static string SaveOrDie(string env, string path)
        {
            string installPath = ValidateOrDie(path);

            string tempPath = Environment.GetEnvironmentVariable(env, EnvironmentVariableTarget.Machine);

            // An unchanged machine value is returned without writing, which avoids a registry
            // write that would fail without admin rights.
            if (tempPath == installPath)
                return tempPath;

            try
            {
                Environment.SetEnvironmentVariable(env, installPath, EnvironmentVariableTarget.Machine);
            }
            catch (Exception ex)
            {
                Console.WriteLine("{0}: {1}", env, ex.Message);
            }

            // Returning the stored value means the printed line shows whether the write took effect.
            return Environment.GetEnvironmentVariable(env, EnvironmentVariableTarget.Machine);
        }

        static string ValidateOrDie(string path)
        {
            DirectoryInfo directory = new DirectoryInfo(path);
            if (!directory.Exists)
            {
                // A missing folder ends the whole process with exit code 1, so variables saved
                // before this call stay written and later ones are never set.
                Console.WriteLine("{0} does not exist", path);
                Environment.Exit(1);
            }

            return path;
        }
    }
}
