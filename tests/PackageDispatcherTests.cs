/*
 * xUnit tests that call PackageDispatcher's web methods and check the results through the
 * service's own getters or with direct SQL through Query. Each test instance gets fresh recipient,
 * sender and package ids from NewId. SetOne stores a package and reads it back through Pending,
 * and most tests start with it. Tests in one xUnit collection run one after another, which
 * Start_AfterALoadThatFailed_LoadsAgain needs, because it briefly renames a table that every test
 * writes to.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Configuration;
using System.Data.SqlClient;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Gardatra.Web.PDWS.Tests
{
    /// <summary>
    /// Calls the web methods as a client would, against the stand-in. Every test uses partners and
    /// PackageIds of its own, so the tests share one database.
    /// </summary>
    [Collection("StandIn")]
    public class PackageDispatcherTests
    {
        /// <summary>
        /// Fixed Base64 texts that the tests expect to get back unchanged.
        /// </summary>
        private const string Body = "UEFDSw==";
        private const string Pdf = "UERG";
        private readonly PackageDispatcher service = new PackageDispatcher();
        private readonly string recipient = NewId("R");
        private readonly string sender = NewId("S");
        private readonly string packageId = NewId("P");

        private static string NewId(string prefix)
        {
            // A prefix plus the first 12 hex digits of a new GUID, for example "R" and twelve
            // digits, gives 13 characters.
            return prefix + Guid.NewGuid().ToString("N").Substring(0, 12);
        }

        /// <summary>
        /// The first column of what sql returns, with values as @p0, @p1, ...
        /// </summary>
        private static List<object> Query(string sql, params object[] values)
        {
            // Each call opens its own connection. Values bind by position, so Query("... @p0", x)
            // binds x to @p0. The result holds reader[0] of each row, DBNull included.
            using (SqlConnection connection = PDWSConfig.Instance.GetConnection())
            using (SqlCommand command = new SqlCommand(sql, connection))
            {
                for (int i = 0; i < values.Length; i++)
                {
                    command.Parameters.AddWithValue("@p" + i, values[i]);
                }
                connection.Open();
                using (SqlDataReader reader = command.ExecuteReader())
                {
                    List<object> column = new List<object>();
                    while (reader.Read())
                    {
                        column.Add(reader[0]);
                    }
                    return column;
                }
            }
        }

        /// <summary>
        /// Package types "0" take every type. All calls use transaction id "T" and by default ask
        /// for package and image.
        /// </summary>
        private List<Package> Pending(string packageTypes = "0", bool withPackage = true, bool withImage = true)
        {
            return service.GetPackageList("T", recipient, sender, packageTypes, withPackage, withImage).Packages;
        }

        private Package SetOne(string transactionId = "T", int packageType = 1, string id = null)
        {
            Assert.True(service.SetPackage(transactionId, recipient, sender, id ?? packageId, packageType, 2, "invoice", Body, Pdf));
            // Single throws unless exactly one pending package of this pair has the PackageId, so
            // SetOne also proves that no duplicate was stored.
            return Pending().Single(p => p.PackageId == (id ?? packageId));
        }

        [Fact]
        public void Start_LoadsTheSettingsAndDatesTheTrialFromTheDatabase()
        {
            PDWSConfig config = PDWSConfig.Instance;
            Assert.Equal(15, config.ConnectionTimeout);
            Assert.Equal(10, config.LogConnectionTimeout);
            Assert.Equal("PDWS", config.LogCatalog);
            Assert.Equal(DateTime.Today.AddMonths(2), config.LicenseExpiry);
            Assert.True(config.Licensed);
        }

        [Fact]
        public void Start_AfterALoadThatFailed_LoadsAgain()
        {
            NameValueCollection settings = ConfigurationManager.AppSettings;
            string logDatabase = PDWSUtil.BuildConnectionString(settings["LogServer"], settings["LogCatalog"], 0);
            void RenameLogTable(string from, string to)
            {
                using (SqlConnection connection = new SqlConnection(logDatabase))
                using (SqlCommand command = new SqlCommand("ALTER TABLE " + from + " RENAME TO " + to, connection))
                {
                    connection.Open();
                    command.ExecuteNonQuery();
                }
            }

            // Without InterfaceLog (the stand-in runs SQLite's ALTER TABLE), the trial can't be dated.
            RenameLogTable("InterfaceLog", "InterfaceLogAway");
            // Clears the private static PDWSconfig field by reflection so the next
            // PDWSConfig.Instance call loads again. If the field name does not match, GetField
            // returns null and SetValue throws.
            typeof(PDWSConfig).GetField("PDWSconfig", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            try
            {
                // The rename back sits in finally so the shared database gets InterfaceLog back
                // even when this assertion fails. The assertion after it shows that Instance loads
                // again after a failed load.
                Assert.Throws<SqlException>(() => PDWSConfig.Instance);
            }
            finally
            {
                RenameLogTable("InterfaceLogAway", "InterfaceLog");
            }
            Assert.True(PDWSConfig.Instance.Licensed);
        }

        [Fact]
        public void ErrorLogFile_TakesEntriesFromConcurrentCalls()
        {
            // The test passes if none of the 100 parallel calls throws; it makes no check on the
            // log contents.
            Parallel.For(0, 100, i => PDWSLogger.CreateLog("concurrent entry " + i));
        }

        [Fact]
        public void SetPackage_StoresThePackage()
        {
            Assert.True(service.SetPackage("T", recipient, sender, packageId, 1, 2, "invoice", Body, null));
            // Query returns only the first column, so the expected array holds just the stored
            // Base64 text.
            Assert.Equal(new object[] { Body }, Query("SELECT Base64Package FROM PackageList WHERE PackageId = @p0", packageId));
        }

        [Fact]
        public void GetPackageList_ReturnsThePendingPackages()
        {
            service.SetPackage("T", recipient, sender, packageId, 3, 2, "invoice", Body, Pdf);
            Package package = Assert.Single(service.GetPackageList("T", recipient, sender, "3", true, true).Packages);
            // Comparing one array reports every mismatched field in a single failure. Received is
            // false for a pending package.
            Assert.Equal(new object[] { packageId, recipient, sender, 3, 2, "invoice", Body, Pdf, false },
                new object[] { package.PackageId, package.RecipientId, package.SenderId, package.PackageType, package.PackageVersion, package.Description, package.Base64Package, package.Base64PdfImage, package.Received });
        }

        [Fact]
        public void GetPackageListArchive_ReturnsTheReceivedPackages()
        {
            Package pending = SetOne();
            // The pause keeps ReceiveDate measurably later than UploadDate, which the last
            // assertion checks. Types "3,1" include the type 1 package that SetOne stores.
            Thread.Sleep(50);
            service.ArchivePackage("T", pending.Id, packageId, recipient, sender);
            Package archived = Assert.Single(service.GetPackageListArchive("T", recipient, sender, "3,1", true, true).Packages);
            Assert.Equal(packageId, archived.PackageId);
            Assert.Equal(Body, archived.Base64Package);
            Assert.True(archived.Received);
            Assert.True(archived.ReceiveDate > archived.UploadDate);
        }

        [Fact]
        public void GetPackage_ReturnsOnePackageWithItsBody()
        {
            Package pending = SetOne();
            Package package = Assert.Single(service.GetPackage("T", pending.Id, packageId).Packages);
            Assert.Equal(Body, package.Base64Package);
            // A matching Id with another PackageId gives an empty list, not an error.
            Assert.Empty(service.GetPackage("T", pending.Id, "other").Packages);
        }

        [Fact]
        public void ArchivePackage_MovesThePackageToTheArchive()
        {
            Package pending = SetOne();
            Assert.True(service.ArchivePackage("T", pending.Id, packageId, recipient, sender));
            Assert.Empty(Pending());
            Assert.Equal(new object[] { 1 }, Query("SELECT COUNT(*) FROM PackageListArchive WHERE PackageId = @p0", packageId));
        }

        [Fact]
        public void DeletePackage_DeletesAPackageWhoseOwnersMatchInAnyCase()
        {
            Package pending = SetOne();
            // ToUpper and ToLower change the prefix and hex letters, so the delete succeeds only
            // if the service compares owners without regard to case.
            Assert.True(service.DeletePackage("T", pending.Id, packageId, recipient.ToUpper(), sender.ToLower()));
            Assert.Empty(Pending());
        }

        [Fact]
        public void SetPackage_ReplacesAPendingPackageAndRefusesAnArchivedOne()
        {
            SetOne();
            // A replacement that can't be stored (no recipient) leaves the pending package as it was.
            Assert.False(service.SetPackage("T", null, sender, packageId, 1, 3, "again", "TkVX", null));
            Assert.Equal(Body, Assert.Single(Pending()).Base64Package);
            Assert.True(service.SetPackage("T2", recipient, sender, packageId, 1, 3, "again", "TkVX", null));
            Package replaced = Assert.Single(Pending());
            Assert.Equal("TkVX", replaced.Base64Package);
            // The replacement ran under transaction "T2", so the single log row with that id must
            // carry this message.
            Assert.Equal(new object[] { "Replaced package" }, Query("SELECT Message FROM InterfaceLog WHERE TransactionId = 'T2'"));

            service.ArchivePackage("T", replaced.Id, packageId, recipient, sender);
            // Once the package is archived, storing the same PackageId again is refused and
            // nothing becomes pending.
            Assert.False(service.SetPackage("T", recipient, sender, packageId, 1, 4, "late", Body, null));
            Assert.Empty(Pending());
        }

        [Fact]
        public void SetPackage_WithoutAPackage_StoresNothingAndLogsAnError()
        {
            string transactionId = NewId("T");
            // An empty package text is refused, and the call's own log row records Success as
            // false.
            Assert.False(service.SetPackage(transactionId, recipient, sender, packageId, 1, 1, "empty", "", null));
            Assert.Empty(Query("SELECT Id FROM PackageList WHERE PackageId = @p0", packageId));
            Assert.Equal(new object[] { false }, Query("SELECT Success FROM InterfaceLog WHERE TransactionId = @p0", transactionId));
        }

        [Fact]
        public void GetPackageList_TakesThePackageTypesListed()
        {
            SetOne(packageType: 1);
            SetOne(packageType: 2, id: NewId("P"));
            Assert.Equal(2, Pending("0").Count);
            Assert.Equal(new[] { 2 }, Pending("2").Select(p => p.PackageType));
            // A list with spaces and a repeated type still gives each package once. In "3,2"
            // below, a listed type with no packages adds nothing.
            Assert.Equal(new[] { 1, 2 }, Pending("1, 2,2").Select(p => p.PackageType));
            Assert.Equal(new[] { 2 }, Pending("3,2").Select(p => p.PackageType));
            // A call that fails is an error for the caller, not an empty list.
            Assert.ThrowsAny<Exception>(() => Pending(null));
        }

        [Fact]
        public void GetPackageList_LeavesThePackageAndImageOutUnlessAsked()
        {
            SetOne();
            Package bare = Pending(withPackage: false, withImage: false).Single();
            Assert.Null(bare.Base64Package);
            Assert.Null(bare.Base64PdfImage);
            Package withPackage = Pending(withPackage: true, withImage: false).Single();
            Assert.Equal(Body, withPackage.Base64Package);
            Assert.Null(withPackage.Base64PdfImage);
        }

        [Fact]
        public void GetPackageList_WithAnEmptyRecipientOrSender_MatchesAny()
        {
            SetOne();
            // An empty recipient and a null sender each act as "any".
            Assert.Single(service.GetPackageList("T", "", sender, "0", false, false).Packages);
            Assert.Single(service.GetPackageList("T", recipient, null, "0", false, false).Packages);
        }

        [Fact]
        public void GetPackageList_NamesTheRegisteredPartners()
        {
            // Only the sender is registered, so RecipientName stays null.
            Query("INSERT INTO Partner (Id, Name) VALUES (@p0, @p1)", sender, "Sender Ltd");
            Package package = SetOne();
            Assert.Equal("Sender Ltd", package.SenderName);
            Assert.Null(package.RecipientName);
        }

        [Fact]
        public void ArchivePackage_WithoutAMatch_ReturnsFalseAndKeepsThePackage()
        {
            Package pending = SetOne();
            // A single wrong owner is enough for the archive to be refused.
            Assert.False(service.ArchivePackage("T", pending.Id, packageId, recipient, "other"));
            Assert.Single(Pending());
        }

        [Fact]
        public void DeletePackage_WithAMismatch_DeletesNothing()
        {
            Package pending = SetOne();
            Assert.False(service.DeletePackage("T", pending.Id, packageId, "other", sender));
            Assert.False(service.DeletePackage("T", pending.Id, packageId, recipient, "other"));
            Assert.False(service.DeletePackage("T", pending.Id, "other", recipient, sender));
            Assert.Single(Pending());
        }

        [Fact]
        public void EachCall_LeavesItsInterfaceLogRows()
        {
            string transactionId = NewId("T");
            Package pending = SetOne(transactionId);
            service.GetPackageList(transactionId, recipient, sender, "0", false, false);
            service.GetPackage(transactionId, pending.Id, packageId);
            service.ArchivePackage(transactionId, pending.Id, packageId, recipient, sender);
            service.GetPackageListArchive(transactionId, recipient, sender, "0", false, false);
            Package second = SetOne(id: NewId("P"));
            service.DeletePackage(transactionId, second.Id, second.PackageId, recipient, sender);
            // The second SetOne uses the default transaction "T", and the getters inside SetOne
            // also use "T", so only the first SetPackage row carries this id. ArchivePackage and
            // DeletePackage each leave two successful rows. "SetPackage " with its trailing space
            // is the name as the log stores it.
            Assert.Equal(new object[] { "SetPackage ", "GetPackageList", "GetPackage", "ArchivePackage", "ArchivePackage", "GetPackageListArchive", "DeletePackage", "DeletePackage" },
                Query("SELECT FunctionName FROM InterfaceLog WHERE TransactionId = @p0 AND Success = 1 ORDER BY Id", transactionId));
        }
    }
}
