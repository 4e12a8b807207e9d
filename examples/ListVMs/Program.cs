/*
 * Prints one tab-separated row per instance the library lists: name, instance id, power state and
 * region. Exit code 2 means wrong arguments and 1 means a library step failed.
 */
using System;
using AmazonSDKWrapper;

// Does the host's part: initialize, Connect, RefreshVMInfoList, GetVMInfoList.
// Usage: ListVMs.exe region accessKey secretKey
class Program
{
    static int Main(string[] args)
    {
        if (args.Length != 3)
        {
            Console.Error.WriteLine("Usage: ListVMs.exe region accessKey secretKey");
            return 2;
        }
        CAmazonSDKWrapper wrapper = new CAmazonSDKWrapper();
        // The || chain stops at the first failing step, so GetLastErrorString reports that step's
        // reason. RefreshVMInfoList reports failure as -1, not false.
        if (!wrapper.initialize("example", "ListVMs", 0) || !wrapper.Connect(args[0], args[1], args[2]) || wrapper.RefreshVMInfoList(0, 0) == -1)
        {
            Console.Error.WriteLine(wrapper.GetLastErrorString());
            return 1;
        }
        foreach (SVMInfoLib vm in wrapper.GetVMInfoList(0, 0))
            Console.WriteLine("{0}\t{1}\t{2}\t{3}", vm.strName, vm.strUuid, (VMState)vm.poweredState, vm.strDataCenterName);
        return 0;
    }
}
