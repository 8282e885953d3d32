/*
 * Holds one InterfaceBroker, created at construction, under Slami for the marshallers.
 */
namespace Ixvera.IFace.Slami
{
    public class InterfaceBrokers : IInterfaceBrokers
    {
        public InterfaceBrokers()
        {
            Slami = new InterfaceBroker();
        }

        public InterfaceBroker Slami { get; }
    }
}
