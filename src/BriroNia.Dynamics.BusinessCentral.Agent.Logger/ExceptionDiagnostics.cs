/*
 * Builds one text report for an exception: its full ToString output, then one extra line for each
 * FileNotFoundException or FileLoadException found among its causes. AggregateExceptions are
 * flattened first, and each resulting inner-exception chain is walked, so nested binding failures
 * are named explicitly.
 */
namespace BriroNia.Dynamics.BusinessCentral.Agent.Logger;

using System;
using System.Collections.Generic;
using System.IO;

/// <summary>
/// Produces readable diagnostics for exceptions.
/// This is especially useful for assembly binding failures (FileNotFoundException/FileLoadException),
/// which can otherwise look like "something vanished" after ToString().
/// </summary>
public static class ExceptionDiagnostics
{
    public static string Describe(Exception? exception)
    {
        if (exception == null)
        {
            return "An unspecified exception occurred.";
        }

        var combined = exception.ToString();

        // Unpack AggregateException to surface inner causes
        var flattened = exception is AggregateException agg
            ? (IEnumerable<Exception>)agg.Flatten().InnerExceptions
            : new[] { exception };

        foreach (var ex in flattened)
        {
            // Walk the InnerException chain for each realized exception
            for (var current = ex; current != null; current = current.InnerException)
            {
                // For example, an AggregateException wrapping a FileNotFoundException for X.dll
                // yields the ToString text plus "Missing file/assembly: X.dll"; a null FileName
                // prints "(not supplied)".
                if (current is FileNotFoundException fnf)
                {
                    combined += Environment.NewLine +
                                "Missing file/assembly: " +
                                (fnf.FileName ?? "(not supplied)");
                }
                else if (current is FileLoadException fle)
                {
                    combined += Environment.NewLine +
                                "Unusable file/assembly: " +
                                (fle.FileName ?? "(not supplied)");
                }
            }
        }

        return combined;
    }
}
