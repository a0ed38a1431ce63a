/*
 * Checks that ZendeFen.exe copies the configured library's files into its own directory only when
 * started with the update argument. A plain start runs for 3 seconds and must leave no copies. An
 * update start must produce each copy with the source's content and an identical write time.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

public class UpdaterTests
{
    [Fact]
    public void UpdaterCopiesTheLibraryOnlyWhenStartedForUpdate()
    {
        using (Services services = new Services())
        {
            string library = Path.Combine(services.Dir, "library");
            Directory.CreateDirectory(library);
            string[] names = { "calc.dll", "data.txt" };
            // Whole seconds: Mono stamps a copy's write time to the microsecond only.
            foreach (string name in names)
            {
                File.WriteAllText(Path.Combine(library, name), name);
                // The day of month is the name's length, 8 for both names, so both files get the
                // same whole-second time.
                File.SetLastWriteTime(Path.Combine(library, name), new DateTime(2020, 1, name.Length, 3, 4, 5));
            }
            services.Set("library_path", library);

            Process idle = services.StartService("ZendeFen.exe", "");
            // Nothing shows when a plain start has passed the point where an update would copy.
            Thread.Sleep(3000);
            services.StopService(idle, "ZendeFen.exe");
            Assert.False(File.Exists(Path.Combine(services.Dir, "calc.dll")));
            Assert.False(File.Exists(Path.Combine(services.Dir, "data.txt")));

            Process updater = services.StartService("ZendeFen.exe", "update");
            foreach (string name in names)
            {
                string copy = Path.Combine(services.Dir, name);
                // Exact write-time equality requires the copy to keep the source's modification
                // time, not just its content.
                Services.WaitFor(() => File.Exists(copy) && File.GetLastWriteTime(copy) == File.GetLastWriteTime(Path.Combine(library, name)));
                Assert.Equal(name, File.ReadAllText(copy));
            }
            services.StopService(updater, "ZendeFen.exe");
        }
    }
}
