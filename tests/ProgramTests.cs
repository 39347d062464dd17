/*
 * Tests the built program end to end: each test launches it with dotnet in a working folder and
 * checks what it prints and the files it leaves behind. CopyRepo first builds a fresh temporary
 * tree, so runs never write into the repo. Run passes a channel id and optionally "unsigned". Read
 * and AssertSameBytes then look under the stubs folder beside the returned src folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Xunit;

namespace UpdateAppPram.Tests
{
    public class ProgramTests
    {
        // Runs the built program as a user does, from the given working folder, and returns what it prints.
        static string Run(string folder, params string[] args)
        {
            // Only standard output is redirected. It is read to the end before WaitForExit, so a
            // child that fills the pipe cannot block while the test waits for it to exit.
            var start = new ProcessStartInfo("dotnet") { WorkingDirectory = folder, RedirectStandardOutput = true };
            // The dll is looked up in the test's own output folder, so the program must be built
            // there for any test to run.
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "UpdateAppPram.dll"));
            foreach (var arg in args)
                start.ArgumentList.Add(arg);
            using var process = Process.Start(start)!;
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return output;
        }

        // Copies src/'s settings and icon, the stand-in project's two edited files and the template into a
        // temporary folder laid out as the repo is, and returns its src folder, the start folder.
        static string CopyRepo([CallerFilePath] string testFile = "")
        {
            // CallerFilePath fills testFile with this source file's compile-time path, so repo is
            // the folder above tests. Callers must leave the argument out.
            string repo = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(testFile)!, ".."));
            string top = Directory.CreateTempSubdirectory().FullName;
            // Template files are listed at run time, top level only, and turned into repo-relative
            // paths, so any file later added to stubs/template is copied too.
            var files = new[] { "src/AppParamConfig.xml", "src/appParam.xml", "src/app_icon.png", "stubs/android/strings.xml", "stubs/android/AndroidManifest.xml" }
                .Concat(Directory.GetFiles(Path.Combine(repo, "stubs/template")).Select(f => Path.GetRelativePath(repo, f)));
            foreach (var file in files)
            {
                // File.Copy does not create folders, so each destination folder is made first.
                Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(top, file))!);
                File.Copy(Path.Combine(repo, file), Path.Combine(top, file));
            }
            return Path.Combine(top, "src");
        }

        /// <summary>
        /// The path goes through src/../stubs, matching the layout CopyRepo built.
        /// </summary>
        static string Read(string src, string file) => File.ReadAllText(Path.Combine(src, "../stubs", file));

        /// <summary>
        /// from is relative to src, while to is relative to stubs/android.
        /// </summary>
        static void AssertSameBytes(string src, string from, string to) =>
            Assert.Equal(File.ReadAllBytes(Path.Combine(src, from)), File.ReadAllBytes(Path.Combine(src, "../stubs/android", to)));

        [Fact]
        public void NoChannelIdPrintsMissingParameter()
        {
            // An empty folder and no arguments, so neither a channel nor any settings file is
            // available.
            Assert.Contains("fail Missing parameter", Run(Directory.CreateTempSubdirectory().FullName));
        }

        [Fact]
        public void OfficialChannelSignedSetsItsValuesAndCopiesTheProjectFiles()
        {
            string src = CopyRepo();

            Assert.Contains("success", Run(src, "official"));

            string strings = Read(src, "android/strings.xml");
            Assert.Contains("<string name=\"app_name\">Official App</string>", strings);
            Assert.Contains("<string name=\"welcome\">Welcome</string>", strings);
            string manifest = Read(src, "android/AndroidManifest.xml");
            Assert.Contains("android:name=\"JPUSH_APPKEY\" android:value=\"official-jpush-key\"", manifest);
            Assert.Contains("android:name=\"CHUJIAN_CHANNEL_ID\" android:value=\"official\"", manifest);
            string gradle = Read(src, "template/build.gradle");
            Assert.Contains("applicationId \"com.example.official\"", gradle);
            Assert.Contains(" signingConfig signingConfigs.release", gradle);
            Assert.DoesNotContain("//signingConfig", gradle);
            AssertSameBytes(src, "../stubs/template/build.gradle", "build.gradle");
            AssertSameBytes(src, "../stubs/template/release.jks", "release.jks");
            AssertSameBytes(src, "../stubs/template/ConfigHelper.java", "ConfigHelper.java");
            AssertSameBytes(src, "../stubs/template/MainActivity.java", "MainActivity.java");
            AssertSameBytes(src, "../stubs/template/gradle.properties", "gradle.properties");
            // The official channel's icon ends up under both launcher names.
            AssertSameBytes(src, "../stubs/template/official_icon.png", "ic_launcher.png");
            AssertSameBytes(src, "../stubs/template/official_icon.png", "ic_launcher_round.png");
        }

        [Fact]
        public void MarketUnsignedAfterOfficialSwitchesPackageCommentsOutSigningOnceAndTakesTheDefaultIcon()
        {
            string src = CopyRepo();
            Run(src, "official");

            // The same run is repeated. The leading space in the signing check below fails on a
            // doubled "////", so signing is commented out once only.
            Run(src, "market", "unsigned");
            Assert.Contains("success", Run(src, "market", "unsigned"));

            string gradle = Read(src, "android/build.gradle");
            Assert.Contains("applicationId \"com.example.market\"", gradle);
            Assert.DoesNotContain("com.example.official", gradle);
            Assert.Contains(" //signingConfig signingConfigs.release", gradle);
            // With no channel-specific icon expected here, both launcher icons must match
            // src/app_icon.png.
            AssertSameBytes(src, "app_icon.png", "ic_launcher.png");
            AssertSameBytes(src, "app_icon.png", "ic_launcher_round.png");
        }

        [Theory]
        [InlineData("official", "AppParamConfig.xml")]
        [InlineData("no-such-channel", null)]
        public void ChannelRunWithoutPathSettingsOrUnknownChannelPrintsErrorAndChangesNoFile(string channel, string missingFile)
        {
            string src = CopyRepo();
            // A null missingFile keeps every file, so the unknown channel alone must cause the
            // error.
            if (missingFile != null)
                File.Delete(Path.Combine(src, missingFile));
            string top = Path.Combine(src, "..");
            // Each file under the temporary tree is listed in sorted order with its bytes in
            // base64, so any created, deleted or changed file alters the string.
            Func<string> snapshot = () => string.Join("\n", Directory.GetFiles(top, "*", SearchOption.AllDirectories).Order()
                .Select(f => f + " " + Convert.ToBase64String(File.ReadAllBytes(f))));
            string before = snapshot();

            Assert.Contains("Error =", Run(src, channel));
            Assert.Equal(before, snapshot());
        }
    }
}
