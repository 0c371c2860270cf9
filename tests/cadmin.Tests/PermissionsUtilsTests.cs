/*
 * Checks the permission catalogue conversions and the string cipher through their public
 * interfaces, with no server or database involved. The tree and alias tests both start from the
 * catalogue returned for one application, so their expected codes depend on that catalogue. The
 * alias test also relies on each copied code getting the alias ID appended, as in edireport-gcom
 * becoming edireport-gcom-5.
 */
using melvatra.Common.Models;
using melvatra.Common.Utils.PermissionsUtils;
using melvatra.Common.Utils.string_cipher;
using Xunit;

namespace cadmin.Tests
{
    /// Rules of melvatra that the permission jobs (J12) and every stored secret rest on.
    public class PermissionsUtilsTests
    {
        /// <summary>
        /// xUnit builds a new test class instance for each test, so this field carries no state
        /// from one test to the next.
        /// </summary>
        private readonly IcclNorsatecPermissionsUtils mUtils = new cclNorsatecPermissionsUtils();

        [Fact]
        public void Tree_and_flat_forms_of_an_application_catalogue_convert_both_ways()
        {
            var flat = mUtils.doGetCoreAppPermissions(NORSATEC_APPLICATION_ID.EDIREPORT);
            var tree = mUtils.BuildTreePermissionsListFromFlat(flat, "edireport");

            var root = Assert.Single(tree);
            Assert.Contains(root.CHILDS_PERMISSIONS, p => p.CODE_PERMISSION == "edireport-gcom");
            var back = mUtils.GetFlatPermissionsListFromTree(tree);
            // Equal counts show the round trip neither loses nor adds a permission. The root code
            // coming first shows that flattening emits the root before its children.
            Assert.Equal(flat.Count, back.Count);
            Assert.Equal("edireport", back[0].CODE_PERMISSION);
            // A root code absent from the catalogue yields an empty tree rather than an exception.
            Assert.Empty(mUtils.BuildTreePermissionsListFromFlat(flat, "unknown"));
        }

        [Fact]
        public void Alias_permissions_are_copies_under_the_alias_node()
        {
            var alias = new Model_Alias { ID = 5, NOM_BASE = "Base Test", APP_ID = NORSATEC_APPLICATION_ID.EDIREPORT };
            var flat = mUtils.doGetCoreAppPermissions(NORSATEC_APPLICATION_ID.EDIREPORT);
            var copies = mUtils.GetAliasPermission(alias, flat);

            // The copies have the same count as the catalogue, yet the root code is absent. So the
            // first entry takes the root's place: it is the alias node, hung under the original
            // root and tagged with the alias ID.
            var aliasNode = copies[0];
            Assert.Equal("edireport", aliasNode.PARENT_CODE_PERMISSION);
            Assert.Equal(5, aliasNode.ALIAS_ID);
            Assert.Contains(copies, p => p.CODE_PERMISSION == "edireport-gcom-5");
            Assert.DoesNotContain(copies, p => p.CODE_PERMISSION == "edireport");
            Assert.Equal(flat.Count, copies.Count);

            // A permission that still holds its children: each copy keeps its parent's copy as parent.
            var gcom = mUtils.BuildTreePermissionsListFromFlat(mUtils.doGetCoreAppPermissions(NORSATEC_APPLICATION_ID.EDIREPORT), "edireport")[0]
                .CHILDS_PERMISSIONS.Single(p => p.CODE_PERMISSION == "edireport-gcom");
            // Passing the original parent code makes the copied subtree's top hang under the
            // suffixed parent, edireport-5. Each descendant hangs under its own parent's suffixed
            // copy.
            var subtree = mUtils.CreatePermissionsFromAlias(alias, gcom, gcom.PARENT_CODE_PERMISSION);
            Assert.Equal("edireport-5", subtree[0].PARENT_CODE_PERMISSION);
            Assert.Contains(subtree, p => p.CODE_PERMISSION == "edireport-gcom-structures-5" && p.PARENT_CODE_PERMISSION == "edireport-gcom-5");
        }

        [Fact]
        public void Stored_secrets_decrypt_to_their_text_and_not_under_another_key()
        {
            IcclStringCipherUtils cipher = new cclStringCipherUtils();
            string stored = cipher.Encrypt("Data Source=127.0.0.1,1433;Password=x");
            // Two encryptions of the same text differ, so stored secrets cannot be compared as
            // ciphertext; they must be decrypted first.
            Assert.NotEqual(stored, cipher.Encrypt("Data Source=127.0.0.1,1433;Password=x"));
            Assert.Equal("Data Source=127.0.0.1,1433;Password=x", cipher.Decrypt(stored));
            // The static overload takes an explicit key. Any exception type passes, so the test
            // does not fix which error a wrong key raises.
            Assert.ThrowsAny<System.Exception>(() => cclStringCipherUtils.Decrypt(stored, "another key"));
        }
    }
}
