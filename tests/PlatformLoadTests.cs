/*
 * Checks that loading every platform finds only the PC and Xbox 360 modules, lists the Xbox 360
 * targets with their default, and shows a wait dialog that is gone once loading ends.
 */
using System;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace ConsoleInterface.Tests
{
	public class PlatformLoadTests
	{
		[Fact]
		public void LoadPlatformsReportsLoadedModulesTargetsAndShowsTheDialog()
		{
			Workspace.Enter();
			PlatformType Loaded = PlatformType.None;
			Form Dialog = null;
			// Loading runs on its own thread, so this thread can poll the open forms for up to ten
			// seconds while the dialog shows.
			Thread Loader = new Thread(() => Loaded = DLLInterface.LoadPlatforms(PlatformType.All));
			Loader.Start();
			DateTime Deadline = DateTime.UtcNow.AddSeconds(10);
			while (DateTime.UtcNow < Deadline && Dialog == null)
			{
				Dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(Open => Open.Text.EndsWith("Please be patient"));
				Thread.Sleep(10);
			}
			Loader.Join();

			Assert.NotNull(Dialog);
			// The dialog, found while it was open, must be disposed once the load has returned.
			Assert.True(Dialog.IsDisposed);
			Assert.Equal(PlatformType.PC | PlatformType.Xbox360, Loaded);
			Assert.True(DLLInterface.HasPlatform(PlatformType.Xbox360));
			Assert.False(DLLInterface.HasPlatform(PlatformType.PS3));
			Assert.Equal(2, DLLInterface.NumberOfPlatforms);

			Platform Xenon = Workspace.Load(PlatformType.Xbox360);
			// The names are sorted because the test relies on no order of Targets.
			Assert.Equal(new[] { "KitOne", "KitTwo" }, Xenon.Targets.Select(Target => Target.Name).OrderBy(Name => Name).ToArray());
			Assert.Equal("KitOne", Xenon.DefaultTarget.Name);
			Assert.Empty(Workspace.Load(PlatformType.PC).Targets);
		}
	}
}
