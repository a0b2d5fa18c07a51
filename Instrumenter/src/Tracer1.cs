/*
 * Writes a trace marker to a fixed file in the Windows temp folder for each join-point array it
 * receives, creating the file on first use and appending afterwards. Log accepts the object-array
 * shape that Advisor builds, with the instance first, and writes nothing when the data is not an
 * array or the instance slot is null. Test and Test1 drive these paths with sample calls.
 */
using System;
using System.Linq;
using System.IO;

namespace Instrumenter
{
    public class Tracer1
    {
        #region JoinPoint
        public void Log(object data)
        {
            
            // A non-array argument, including null, yields null here and ends the call with
            // nothing written.
            object[] args = data as object[];
            if (args == null)
            {
                return;
            }
            Object thisObj = args[0];
            if (thisObj == null)
            {
                return;
            }
            // Both branches below write the same content; they differ only in whether the file is
            // created or opened for appending.
            string filePath = "c:\\windows\\temp\\inj.txt";
            if (!File.Exists(filePath))
            {
                // Create a file to write to.
                using (StreamWriter sw = File.CreateText(filePath))
                {
                    WriteToFile(args, sw);
                }
            }
            else
            {
                using (StreamWriter sw = File.AppendText(filePath))
                {
                    WriteToFile(args, sw);
                }
            }
        }

        /// <summary>
        /// Writes a fixed marker line, then the array's ToString result, which for an array is its
        /// type name rather than its elements.
        /// </summary>
        void WriteToFile(object []source,StreamWriter sw)
        {
                    sw.WriteLine("from Tracer");
                    sw.WriteLine(source.ToString());
        }

        void Log(object thisObj, object arg1, object arg2, object stringobj)
        {
        }
        #endregion JoinPoint

        #region Test
        /// <summary>
        /// Calls the empty four-argument Log, then appends a one-element array directly, bypassing
        /// the null checks in Log(object).
        /// </summary>
        void Test(Object arg1, Object arg2)
        {
            Log(this, arg1, arg2, "test");
            object[] source = new object[1];
            source[0] = arg1;
            using (StreamWriter sw = File.AppendText("c:\\windows\\temp\\inj.txt"))
            {
                WriteToFile(source, sw);
            }
            finishLog();
        }

        void Test1(Object arg1, Object arg2)
        {
            // Builds the same four-element layout that Advisor's two-argument BeginJoinPoint
            // produces, with the instance first and the name last.
            Object[] args = new Object[] { this, arg1, arg2, "test" };
            Log(args);
        }
        #endregion Test
       
        void finishLog()
        {
          
        }

        void callSomeFunction()
        {
        }
    }
}
