/*
 * Measures frame and update rates, memory deltas and timed sections as a DrawableGameComponent.
 * ups is sampled in Update and fps in Draw, and only while each is active. slow_fps starts in the
 * constructor, is sampled on every Draw over 120 intervals, and supplies CurrentFps. StartFps
 * removes vsync and the fixed time step so the draw rate is uncapped, and StopFps logs the result
 * and restores vsync and a fixed step of about 60 Hz. BeginTransfer and EndTransfer bracket a
 * timed section and pause fps in between, so that span is left out of the frame rate.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;
using PELRILOR.Base;

namespace PELRILOR.Base.Performance
{
	public class Bench_Component : DrawableGameComponent
	{
		Bench_Element_CPS ups;
		Bench_Element_CPS fps;
        Bench_Element_CPS slow_fps;
		Bench_Element_MEM mem;
		Bench_Element_TIME transfer;

		Microsoft.Xna.Framework.Game game;
		GameTime gameTime;
		/// <summary>
		/// slow_fps is left out of this check, since it runs from construction onward.
		/// </summary>
		public bool isBenchmarkRunning { get { return ups.active || fps.active || mem.active || transfer.active; } }

		public Bench_Component(Microsoft.Xna.Framework.Game game)
			: base(game)
		{
			this.game = game;

			ups = new Bench_Element_CPS(10, true);
			fps = new Bench_Element_CPS(10, true);
            slow_fps = new Bench_Element_CPS(120, true);
            slow_fps.value_updated += slow_fps_value_updated;

            slow_fps.start();

			mem = new Bench_Element_MEM();
			transfer = new Bench_Element_TIME();

		}

        void slow_fps_value_updated(double new_fps_value)
        {
        }

		public override void Update(GameTime gameTime)
		{
			base.Update(gameTime);
			this.gameTime = gameTime;
			if (ups.active)
				ups.Call(gameTime);
		}

		public override void Draw(GameTime gameTime)
		{
			this.gameTime = gameTime;
			if (fps.active)
				fps.Call(gameTime);
            slow_fps.Call(gameTime);
		}

        int output_counter = 0;
		public void StartFps()
		{
            GraphicsDeviceManager gfx = game.Services.GetService<GraphicsDeviceManager>();
			// The vsync change takes effect only when ApplyChanges runs. Turning off the fixed
			// step and presenting immediately keeps frames from waiting on the display.
			gfx.SynchronizeWithVerticalRetrace = false;
            gfx.ApplyChanges();
			game.IsFixedTimeStep = false;
			game.GraphicsDevice.PresentationParameters.PresentationInterval = Microsoft.Xna.Framework.Graphics.PresentInterval.Immediate;
			fps.start();
		}

		public void StartTransfer()
		{
			transfer.start();
		}

		public void BeginTransfer()
		{
			if (transfer.active)
				transfer.tick();
			if (fps.active)
				fps.pause();
		}

		public void EndTransfer()
		{
			if (transfer.active)
				transfer.tock();
			// unpause acts only if fps was paused, so this has no effect when fps was never
			// started or has already been stopped.
			fps.unpause();
		}

		/// <summary>
		/// The first call starts the memory element and records a baseline. Each later call while
		/// it is active records one delta sample from that baseline instead.
		/// </summary>
		public void StartMemory()
		{
			if (mem.active)
			{
				mem.tock();
				return;
			}
			mem.start();
		}

		public void PauseFps()
		{
			fps.pause();
		}

        public float CurrentFps { get { return (float)slow_fps.value;} }

		public void StopFps()
		{
			double time_average, time_max, time_min;
            fps.stop(out time_average, out time_max, out time_min);
			output_counter++;
			
            // Only the average and the minimum reach the log; the maximum is read but not written
            // out.
            MyDebug.WriteLine($"{output_counter};{time_average:0.0};{time_min:0.0}", MyDebug.LogFlags.BenchMark);
            GraphicsDeviceManager gfx = game.Services.GetService<GraphicsDeviceManager>();
            gfx.SynchronizeWithVerticalRetrace = true;
            gfx.ApplyChanges();
            game.IsFixedTimeStep = true;
            // 166666 ticks of 100 ns is 16.6666 ms, about 60 frames per second.
            game.TargetElapsedTime = TimeSpan.FromTicks(166666L);
			game.GraphicsDevice.PresentationParameters.PresentationInterval = Microsoft.Xna.Framework.Graphics.PresentInterval.Default;
		}

		public void StopTransfer()
		{
			double value_average, value_max, value_min;
            transfer.stop(out value_average, out value_max, out value_min);
		}

		public void StopMemory()
		{
			double value_average;
			long value_max, value_min;
            mem.stop(out value_average, out value_max, out value_min);
		}
	}
}
