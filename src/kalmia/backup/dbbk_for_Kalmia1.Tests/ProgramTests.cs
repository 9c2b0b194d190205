/*
 * Runs the built dbbk_for_Kalmia1 executable under mono against a fresh temporary directory and
 * checks the backups it leaves there. Each test calls SetUp to write kalmia.xml and a database for
 * id 119, calls Run, then reads the copies and bk_date.txt. xUnit creates a new instance per test,
 * so each test gets its own workDir.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using Xunit;

namespace dbbk_for_Kalmia1.Tests
{
    public class ProgramTests
    {
        /// <summary>
        /// With a base directory ending in bin/Debug/net48, four levels up reaches the folder
        /// holding both projects, and Parent.Name supplies "Debug", giving
        /// dbbk_for_Kalmia1/bin/Debug/net48/dbbk_for_Kalmia1.exe.
        /// </summary>
        private static string exeName = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory,
            "../../../../dbbk_for_Kalmia1/bin", new DirectoryInfo(AppContext.BaseDirectory).Parent.Name,
            "net48/dbbk_for_Kalmia1.exe"));

        private string workDir = Directory.CreateDirectory(
            Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;

        //id 119 の dbdir に db と別のファイル、別の id の dbdir にも db を置く
        private string SetUp()
        {
            string dbDirName = Directory.CreateDirectory(Path.Combine(workDir, "db")).FullName;
            string otherDirName = Directory.CreateDirectory(Path.Combine(workDir, "other")).FullName;
            // other.txt checks that only the database file is copied.
            File.WriteAllText(Path.Combine(dbDirName, "other.txt"), "other");
            // A database under id 120 with content "wrong" catches a run that picks the wrong
            // entry.
            File.WriteAllText(Path.Combine(otherDirName, "KalmiaDB.accdb"), "wrong");
            File.WriteAllText(Path.Combine(workDir, "kalmia.xml"),
                "<kalmia><entry><id>119</id><dbdir>" + dbDirName + "</dbdir></entry>" +
                "<entry><id>120</id><dbdir>" + otherDirName + "</dbdir></entry></kalmia>");
            return Path.Combine(dbDirName, "KalmiaDB.accdb");
        }

        private void Run()
        {
            // The path is quoted so a space in it does not split the argument.
            var psi = new ProcessStartInfo("mono", "\"" + exeName + "\"") { WorkingDirectory = workDir };
            using (var p = Process.Start(psi))
            {
                p.WaitForExit();
                // Any nonzero exit code fails the calling test.
                Assert.Equal(0, p.ExitCode);
            }
        }

        private string Read(string dirName)
        {
            return File.ReadAllText(Path.Combine(workDir, dirName, "KalmiaDB.accdb"));
        }

        [Fact]
        public void BacksUpTheDbOnceADay()
        {
            string dbName = SetUp();
            File.WriteAllText(dbName, "v1");
            //bk_date.txt がまだ無い初回
            Run();
            Assert.Equal("v1", Read("今日"));
            Assert.False(File.Exists(Path.Combine(workDir, "今日", "other.txt")));
            Assert.Equal(DateTime.Today.ToString("yyyy/MM/dd", CultureInfo.InvariantCulture),
                File.ReadAllLines(Path.Combine(workDir, "bk_date.txt"))[0]);

            // A second run on the same day must leave the backup at v1.
            File.WriteAllText(dbName, "v2");
            Run();
            Assert.Equal("v1", Read("今日"));
            Directory.Delete(workDir, true);
        }

        [Fact]
        public void RotatesThreeGenerations()
        {
            string dbName = SetUp();
            foreach (string content in new[] { "v1", "v2", "v3" })
            {
                File.WriteAllText(dbName, content);
                // An old date makes every run treat a new backup as due.
                File.WriteAllText(Path.Combine(workDir, "bk_date.txt"), "2000/01/01");
                Run();
            }
            Assert.Equal("v3", Read("今日"));
            Assert.Equal("v2", Read("前回"));
            Assert.Equal("v1", Read("前々回"));
            Directory.Delete(workDir, true);
        }
    }
}
