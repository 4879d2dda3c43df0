/*
 * Creates a Windows restore point from command-line input and reports the result only through the
 * process exit code. Main checks that both parameter names appear, ParseArguments turns exactly
 * two "--key=value" arguments into a dictionary, and the type is converted to RestorePointType
 * before RestorePointHelper does the work; any failure exits with ArgumentsInvalid.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace WinRestorator;

class Program
{
    public static void Main(string[] args)
    {
        if (!HasParameter(args, "--restorePointType") || !HasParameter(args, "--restorePointName"))
        {
            Environment.Exit((int)StatusCode.ArgumentsInvalid);
            return;
        }
        
        Dictionary<string, string> arguments = ParseArguments(args);
        string name = arguments["restorePointName"];
        string type = arguments["restorePointType"];
        // Accepts an enum member name or a number; anything else is malformed.
        if (!Enum.TryParse(type, out RestorePointType restorePointType))
        {
            Environment.Exit((int)StatusCode.ArgumentsInvalid);
            return;
        }

        RestorePointHelper restorePointHelper = new RestorePointHelper();
        var statusCode = restorePointHelper.CreateSystemRestorePoint(name, restorePointType);

        // A TimeConstraintRestriction means a recent restore point already exists; it exits as 0,
        // the same as success.
        if (statusCode == StatusCode.OK || statusCode == StatusCode.TimeConstraintRestriction)
        {
            Environment.Exit((int) StatusCode.OK);
            return;
        }

        Environment.Exit((int) statusCode);
    }

    private static Dictionary<string, string> ParseArguments(string[] args)
    {
        if (args.Length != 2)
        {
            Environment.Exit((int)StatusCode.ArgumentsInvalid);
            return null;
        }

        // Arguments without the "--" prefix are dropped, so both arguments must look like
        // "--restorePointName=Setup".
        var stripped = args.Where(a => a.StartsWith("--")).Select(a => a.Substring(2)).ToArray();
        if (stripped.Length != 2)
        {
            Environment.Exit((int)StatusCode.ArgumentsInvalid);
            return null;
        }

        var arguments = new Dictionary<string, string>();
        foreach (string a in stripped)
        {
            // RemoveEmptyEntries makes "--restorePointName=" give one part, and "a=b=c" gives
            // three, so both exit.
            string[] keyAndValue = a.Split(new[]{"="}, StringSplitOptions.RemoveEmptyEntries);
            if (keyAndValue.Length != 2)
            {
                Environment.Exit((int)StatusCode.ArgumentsInvalid);
                return null;
            }

            arguments[keyAndValue[0]] = keyAndValue[1];
        }

        return arguments;
    }

    private static bool HasParameter(string[] args, string name)
    {
        // Matches by substring, so the name found anywhere in an argument counts.
        string foundString = args.Where(a => a.Contains(name)).FirstOrDefault();
        return !string.IsNullOrWhiteSpace(foundString);
    }
}
