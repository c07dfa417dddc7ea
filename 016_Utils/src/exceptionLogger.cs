/*
 * Writes an exception's message, stack trace, inner exception, target site and source to the trace
 * listeners, each under a label line; defining TRACE keeps these Trace calls compiled regardless
 * of build settings.
 */
#define TRACE

using System;
using System.Diagnostics;

namespace Utils
{
   public class exceptionLogger
   {
      public static void logException(Exception ex)
      {
         Exception rethrowE;
         rethrowE = ex;
         // The exception must not be null; a null one throws here before anything is written.
         Trace.WriteLine("logException: caught : " + rethrowE.Message);
         Trace.WriteLine("Stack trace");
         Trace.WriteLine(rethrowE.StackTrace);
         Trace.WriteLine("inner exception");
         Trace.WriteLine(rethrowE.InnerException);
         Trace.WriteLine("target site");
         Trace.WriteLine(rethrowE.TargetSite);
         Trace.WriteLine("source");
         Trace.WriteLine(rethrowE.Source);

      }



   }
}
