/*
 * Checks that RipUnitInfo's equality operators, Equals, GetHashCode, copy constructor and ToString
 * all follow its five fields. A fully set unit is copied and must match its copy. Then each field
 * in turn is changed on a new copy, and the result must differ from the unit. Last, null operands
 * are compared, and a default unit with a null BmmRipUnitId is compared and formatted.
 */
using System;
using Xunit;

namespace Ixvera.IFace.Slami.Tests
{
    public class RipUnitInfoTests
    {
        [Fact]
        public void EqualityHashCopyAndTextFollowTheFields()
        {
            var unit = new RipUnitInfo { RipUnitCmdNetIp = "cmd-a", RipUnitDataNetIp = "data-a", BmmRipUnitId = "unit-a", State = RipUnitState.InstallingSoftware, IsMaster = true };
            var copy = new RipUnitInfo(unit);
            Assert.True(unit == copy);
            Assert.False(unit != copy);
            Assert.True(unit.Equals(copy));
            Assert.Equal(unit.GetHashCode(), copy.GetHashCode());

            var changes = new Action<RipUnitInfo>[]
            {
                u => u.RipUnitCmdNetIp = "cmd-b", u => u.RipUnitDataNetIp = "data-b", u => u.BmmRipUnitId = null,
                u => u.State = RipUnitState.Ok, u => u.IsMaster = false,
            };
            foreach (var change in changes)
            {
                // Each change gets its own copy, so every case differs from unit in exactly one
                // field.
                var other = new RipUnitInfo(unit);
                change(other);
                Assert.True(unit != other);
                Assert.False(other == unit);
                Assert.False(unit.Equals(other));
            }

            // Both operand orders are tried with null: two nulls are equal, while a unit never
            // equals null.
            RipUnitInfo none = null;
            Assert.True(none == null);
            Assert.True(unit != none);
            Assert.True(none != unit);
            Assert.False(unit.Equals(none));

            var withNull = new RipUnitInfo { BmmRipUnitId = null };
            Assert.True(withNull == new RipUnitInfo(withNull));
            Assert.Equal(withNull.GetHashCode(), new RipUnitInfo(withNull).GetHashCode());
            // For a unit with no fields set, the address fields print empty, the null id prints as
            // 'none', and State and IsMaster print as Ok and False.
            Assert.Equal("RipUnitInfo; rip_unit_cmd_net_ip=; rip_unit_data_net_ip=; bmm_rip_unit_id='none'; state=Ok; is_master=False", withNull.ToString());
        }
    }
}
