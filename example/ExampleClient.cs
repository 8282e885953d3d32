using System;
using System.Collections.Generic;

namespace Ixvera.IFace.Slami.Example
{
    /// <summary>
    /// The client program's part: prints what the server pushes and each Done.
    /// </summary>
    internal class ExampleClient : IClientSession, ISecureWipeReplyHandler
    {
        public void RipUnitInfoUpdate(List<RipUnitInfo> ripUnitInfo)
        {
            Console.WriteLine("RipUnitInfoUpdate, " + ripUnitInfo.Count + " units:");
            foreach (RipUnitInfo unit in ripUnitInfo)
            {
                Console.WriteLine("  " + unit);
            }
        }

        public void Done(string ripUnitId, SecureWipeResult result)
        {
            Console.WriteLine("Done '" + ripUnitId + "' " + result);
        }
    }
}
