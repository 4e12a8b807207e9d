/*
 * Static helpers that each return a new, empty, typed list. A caller gets a separate list instance
 * on every call, holding string, key pair, security group, snapshot, hard disk, VM or network card
 * items.
 */
using System.Collections.Generic;
using CVVSWrapperLibManaged;
namespace AmazonSDKWrapper
{
  public class CAmazonWrapperFactory
  {
    static List<string> CreateSStringInfoLibList()
    {
      return new List<string>();
    }

    static List<SKeyPairInfoLib> CreateSKeyPairInfoLibList()
    {
      return new List<SKeyPairInfoLib>();
    }

    static List<SSecurityGroupInfoLib> CreateSSecurityGroupInfoLibList()
    {
      return new List<SSecurityGroupInfoLib>();
    }

    static List<SSnapInfoLib> CreateSSnapInfoLibList()
    {
      return new List<SSnapInfoLib>();
    }

    static List<VMHardDisk> CreateVMHardDiskList()
    {
      return new List<VMHardDisk>();
    }

    static List<SVMInfoLib> CreateSVMInfoLibList()
    {
      return new List<SVMInfoLib>();
    }

    static List<VMNetworkCardInfoLib> CreateSVMNetworkCardInfoLibList()
    {
      return new List<VMNetworkCardInfoLib>();
    }
  }
}
