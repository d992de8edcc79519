/*
 * Tests the game's base layer on its own: binary round trips of lists, arrays, RList and sparse
 * matrices; save folders through FileManager_StorageFolder and the zip manager; command-to-button
 * mapping; and raw sound loading through HbContentManager. The write and reader helpers give every
 * binary test an in-memory stream to write to and read back from. Each storage test works in its
 * own temp folder and deletes it in finally, even when an assert fails. The content test writes
 * its wav files beside the program, and makes an AndroidGameActivity first if Game.Activity is
 * still null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using PELRILOR.Base;
using PELRILOR.Input;
using PELRILOR.Storage;
using Xunit;
using Color = PELRILOR.Base.Color;

namespace Program.Tests
{
	public class BaseTests
	{
		[Fact]
		public void BinarySerializer_round_trips_a_list()
		{
			var list = new List<string> { "a", "bc" };
			byte[] data = BinarySerializer.Serialize(list);
			var back = BinarySerializer.Deserialize<List<string>>(data);
			Assert.Equal(list, back);
		}

		/// <summary>
		/// Runs the action on a writer over a fresh MemoryStream. Flush pushes any buffered bytes
		/// to the stream before ToArray copies them out.
		/// </summary>
		static byte[] write(Action<BinaryWriter> write)
		{
			var ms = new MemoryStream();
			var bw = new BinaryWriter(ms);
			write(bw);
			bw.Flush();
			return ms.ToArray();
		}

		static BinaryReader reader(byte[] data)
		{
			return new BinaryReader(new MemoryStream(data));
		}

		[Fact]
		public void A_list_of_binarizables_keeps_its_null_entries()
		{
			// The null sits between two colours, so the test checks that ReadList puts it back at
			// the same index rather than dropping it.
			var list = new List<Color> { new Color(10, 20, 30, 255), null, new Color(1, 2, 3, 4) };
			var data = write(bw => bw.Write(list));

			List<Color> back = null;
			reader(data).ReadList(ref back);

			Assert.Equal(3, back.Count);
			Assert.Equal(list[0], back[0]);
			Assert.Null(back[1]);
			Assert.Equal(list[2], back[2]);
		}

		[Fact]
		public void Value_arrays_read_back_null_or_empty_as_asked()
		{
			// Four arrays are written in order: one null, two empty, then { 5, -7 }. The reads
			// below consume them in that same order.
			var data = write(bw => { bw.Write((int[])null); bw.Write(new int[0]); bw.Write(new int[0]); bw.Write(new[] { 5, -7 }); });
			var br = reader(data);

			Assert.Null(br.ReadArrayOf<int>());
			// With true, the empty array written second comes back as null; with false, the third
			// comes back empty.
			Assert.Null(br.ReadArrayOf<int>(true));
			Assert.Empty(br.ReadArrayOf<int>(false));
			Assert.Equal(new[] { 5, -7 }, br.ReadArrayOf<int>());
		}

		[Fact]
		public void RList_and_a_sparse_matrix_of_binarizables_round_trip()
		{
			var list = new RList<int> { 3, 1, 2 };
			// A 4 by 3 matrix with only two cells set, so (0, 0) must still read back as empty.
			var matrix = new SparseMatrix2Bin<Color>(4, 3);
			matrix[1, 2] = new Color(9, 8, 7, 6);
			matrix[3, 0] = new Color(1, 1, 1, 1);
			var data = write(bw => { list.binary_write(bw); matrix.binary_write(bw); });

			var br = reader(data);
			// The 99 already in the list shows that binary_read replaces its contents rather than
			// appending to them.
			var list_back = new RList<int> { 99 };
			list_back.binary_read(br);
			var matrix_back = new SparseMatrix2Bin<Color>();
			matrix_back.binary_read(br);

			Assert.Equal(list, list_back);
			Assert.Equal(4, matrix_back.size_x);
			Assert.Equal(3, matrix_back.size_y);
			Assert.Equal(matrix[1, 2], matrix_back[1, 2]);
			Assert.Equal(matrix[3, 0], matrix_back[3, 0]);
			Assert.True(matrix_back.IsCellEmpty(0, 0));
		}

		// Storage: a save folder through FileManager_StorageFolder and the program's zip manager.

		static FileManager_StorageFolder newStorage()
		{
			// A GUID in "N" format (32 hex digits) gives each call its own folder under the temp
			// path.
			return new FileManager_StorageFolder(Path.Combine(Path.GetTempPath(), "base-tests-" + Guid.NewGuid().ToString("N")));
		}

		[Fact]
		public void A_save_folder_is_written_zipped_and_unzipped_back()
		{
			var fm = newStorage();
			try
			{
				var color = new Color(11, 22, 33, 44);
				fm.writeToFile("save1/color.bin", color);
				fm.WriteAllText("save1/maps/notes.txt", "island 6");
				var zip = ApplicationSettings.GetZipManagerFor(fm);

				zip.packFolders("save1.zip", new List<string> { "save1" }, true);
				Assert.Equal(IOResult.Success, fm.DeleteDirectory("save1"));
				Assert.False(fm.DirectoryExists("save1"));
				// Extraction rebuilds save1, which the line above deleted.
				zip.extractFile("save1.zip");

				Assert.Equal(1f, zip.longOperationState);
				Assert.Equal(color, fm.readFromFile<Color>("save1/color.bin"));
				Assert.Equal("island 6", fm.ReadAllText("save1/maps/notes.txt"));

				List<string> content;
				// 16 + 8 is the 16 bytes of the colour file plus the 8 bytes of "island 6".
				Assert.Equal(16 + 8, zip.getExtractedSize("save1.zip", out content));
				Assert.Equal(new[] { "save1/color.bin", "save1/maps/notes.txt" }, content.OrderBy(s => s));
			}
			finally
			{
				Directory.Delete(fm.BaseFolder, true);
			}
		}

		[Fact]
		public void Extraction_skips_entries_outside_the_folder_and_can_rename_the_root()
		{
			var fm = newStorage();
			try
			{
				var zip = ApplicationSettings.GetZipManagerFor(fm);
				using (var s = fm.CreateFile("inbox/pack.zip"))
				{
					// The first entry's ".." segments climb above save1. The asserts below show it
					// is not written, not even beside the base folder.
					zip.packBytesToStream(new[] {
						Tuple.Create("save1/../../evil.bin", new byte[] { 1 }),
						Tuple.Create("save1/a.bin", new byte[] { 2, 3 }) }, s);
				}

				using (var s = fm.OpenStreamRead("inbox/pack.zip"))
					zip.extractFile(s, "save2", null);

				Assert.Equal(1f, zip.longOperationState);
				Assert.Equal(new byte[] { 2, 3 }, fm.getBytes("save2/a.bin"));
				Assert.False(fm.DirectoryExists("save1"));
				Assert.False(File.Exists(Path.Combine(Path.GetDirectoryName(fm.BaseFolder), "evil.bin")));
				Assert.Equal(new[] { "a.bin" }, fm.GetFiles("save2", "*"));
			}
			finally
			{
				Directory.Delete(fm.BaseFolder, true);
			}
		}

		[Fact]
		public void Listings_follow_the_search_pattern_and_backups_rotate_dropping_the_oldest()
		{
			var fm = newStorage();
			try
			{
				fm.WriteAllText("a.bin", "1");
				fm.WriteAllText("c.bin", "2");
				fm.WriteAllText("b.txt", "3");
				fm.WriteAllText("fogofwar_12", "4");

				// Ordinal sorting makes the order independent of the culture. "*.bin" leaves out
				// b.txt and the extensionless fogofwar_12.
				Assert.Equal(new[] { "a.bin", "c.bin" }, fm.GetFiles(".", "*.bin").OrderBy(s => s, StringComparer.Ordinal));
				Assert.Equal(new[] { "fogofwar_12" }, fm.GetFiles(".", "fogofwar_*"));
				// "*.*" matches all 4 files, fogofwar_12 included, even though its name has no
				// dot.
				Assert.Equal(4, fm.GetFiles(".", "*.*").Length);

				fm.WriteAllText("save/v.txt", "new");
				fm.WriteAllText("save_bk_0/v.txt", "old");
				fm.WriteAllText("save_bk_1/v.txt", "oldest");
				// With a count of 1, save becomes save_bk_0 and save_bk_0 becomes save_bk_1. The
				// old save_bk_1 ("oldest") is dropped.
				fm.RotateBackupFolders("save", 1);

				Assert.False(fm.DirectoryExists("save"));
				Assert.Equal("new", fm.ReadAllText("save_bk_0/v.txt"));
				Assert.Equal("old", fm.ReadAllText("save_bk_1/v.txt"));
				Assert.Equal(new[] { "save_bk_0", "save_bk_1" }, fm.GetDirs("save*").Select(Path.GetFileName).OrderBy(s => s));

				// CleanUp deletes every file not in the list but leaves folders in place, as
				// save_bk_0 shows.
				fm.CleanUp(new[] { "b.txt" });
				Assert.Equal(new[] { "b.txt" }, fm.GetFiles());
				Assert.True(fm.DirectoryExists("save_bk_0"));
			}
			finally
			{
				Directory.Delete(fm.BaseFolder, true);
			}
		}

		// Input mapping: commands to buttons.

		[Fact]
		public void Commands_map_to_buttons_with_the_fixed_ones_merged_in()
		{
			// Setup fills the static InputManager.input_mapping that the asserts read.
			CommandList.Setup();

			var down = InputManager.input_mapping[Command.DOWN];
			Assert.Equal(new[] { Buttons.LeftThumbstickDown, Buttons.DPadDown }, down.buttons);
			Assert.Empty(down.keys);
			Assert.True(InputManager.input_mapping[Command.START].backButton);
			Assert.False(InputManager.input_mapping[Command.C].backButton);

			// Commands C and L add their buttons (A and LeftShoulder) to the explicit Y as one
			// combined flag mask.
			var op = new TriggerOperation(0, () => true, Command.C, Command.L, Buttons.Y);
			Assert.Equal(Buttons.A | Buttons.LeftShoulder | Buttons.Y, op.buttons);
			Assert.False(op.backbutton);
			Assert.True(new TriggerOperation(0, () => true, Command.START).backbutton);
		}

		[Fact]
		public void A_rebound_command_keeps_its_slot_and_is_saved_with_its_keys()
		{
			// The initializer adds buttons. Replace swaps a button or key in its slot, and
			// removing Back is what makes backButton false after the round trip.
			var list = new CommandList { Buttons.B, Buttons.Back };
			list.keys.Add(Keys.X);
			list.Replace(Buttons.B, Buttons.Y);
			list.Replace(Keys.X, Keys.Z);
			list.Remove(Buttons.Back);

			var back = new CommandList();
			// The method group list.binary_write serves as the Action<BinaryWriter> that write
			// expects.
			back.binary_read(reader(write(list.binary_write)));

			Assert.Equal(new[] { Buttons.Y }, back.buttons);
			Assert.Equal(new[] { Keys.Z }, back.keys);
			Assert.False(back.backButton);
		}

		// Content: raw files beside (missing) compiled ones, through the game's content manager.

		class NoGraphics : IGraphicsDeviceService
		{
			/// <summary>
			/// A graphics service with no device, so the content manager can be built without a
			/// window. Its events ignore any handler added.
			/// </summary>
			public GraphicsDevice GraphicsDevice { get { return null; } }
			public event EventHandler<EventArgs> DeviceCreated { add { } remove { } }
			public event EventHandler<EventArgs> DeviceDisposing { add { } remove { } }
			public event EventHandler<EventArgs> DeviceReset { add { } remove { } }
			public event EventHandler<EventArgs> DeviceResetting { add { } remove { } }
		}

		/// <summary>
		/// Builds a 44-byte header for mono 16-bit PCM at 22050 Hz (byte rate 44100, block align
		/// 2), followed by the samples. The chunk sizes are 36 + data and samples * 2.
		/// </summary>
		static byte[] wav(int samples)
		{
			return write(bw =>
			{
				bw.Write("RIFF".ToCharArray()); bw.Write(36 + samples * 2); bw.Write("WAVE".ToCharArray());
				bw.Write("fmt ".ToCharArray()); bw.Write(16); bw.Write((short)1); bw.Write((short)1);
				bw.Write(22050); bw.Write(44100); bw.Write((short)2); bw.Write((short)16);
				bw.Write("data".ToCharArray()); bw.Write(samples * 2);
				for (int i = 0; i < samples; i++) bw.Write((short)(i * 300));
			});
		}

		[Fact]
		public void Raw_sounds_load_with_or_without_their_extension_and_unload()
		{
			var folder = Path.Combine(AppContext.BaseDirectory, "Content", "BaseTestsAudio");
			Directory.CreateDirectory(folder);
			File.WriteAllBytes(Path.Combine(folder, "beep.wav"), wav(2205));
			// The AndroidGameActivity constructor sets the static that Game.Activity returns.
			if (Game.Activity == null)
				new AndroidGameActivity();
			var services = new GameServiceContainer();
			services.AddService(typeof(IGraphicsDeviceService), new NoGraphics());
			var content = new HbContentManager(services, "Content", null);

			var by_name = content.Load<SoundEffect>("BaseTestsAudio/beep");
			var by_file = content.Load<SoundEffect>("BaseTestsAudio/beep.wav");

			// 2205 samples at 22050 Hz give 100 ms; the range of 99 to 101 allows for rounding.
			Assert.InRange(by_name.Duration.TotalMilliseconds, 99, 101);
			// A backslash path reaches the same cached sound, while the name with ".wav" is cached
			// as a separate asset.
			Assert.Same(by_name, content.Load<SoundEffect>("BaseTestsAudio\\beep"));
			Assert.NotSame(by_name, by_file);
			Assert.Throws<ContentLoadException>(() => content.Load<SoundEffect>("BaseTestsAudio/none"));
			// A song file no file manager holds is looked up in the program folder, not taken as null.
			Assert.Throws<FileNotFoundException>(() => content.Load<Microsoft.Xna.Framework.Media.Song>("Content/BaseTestsAudio/none.ogg"));

			// A raw name the fallback found starts with the root already: a file manager's copy is read under it.
			var pack = Path.Combine(AppContext.BaseDirectory, "BaseTestsPack", "Content", "BaseTestsAudio");
			Directory.CreateDirectory(pack);
			File.WriteAllBytes(Path.Combine(pack, "beep.wav"), wav(4410));
			content.AddFileManager(new FileManager_TitleContainer("BaseTestsPack"));
			// 4410 samples give 8820 data bytes plus the 44-byte header. That length differs from
			// the 2205-sample beep, so it proves the stream came from the added file manager's
			// copy.
			Assert.Equal(44 + 8820, content.OpenStream("Content/BaseTestsAudio/beep.wav").Length);

			// Unload disposes every sound it loaded, under both names.
			content.Unload();
			Assert.True(by_name.IsDisposed);
			Assert.True(by_file.IsDisposed);
		}
	}
}
