/*
 * Frame countdown. Once started, each update decrements it, and on reaching zero it can abort
 * running battle managers. The stop-battles flag is saved only from version 172 on.
 */
using System.IO;
using PELRILOR.Base;




namespace PELRILOR.Game {
	public class Game_Timer : IBinarizable{
		public int count;

		public bool _working;
		public bool _stop_battles;


		public void initialize() {
			count = 0;
			_working = false;
		}

		public void update() {
			// Expiry fires once, on the update that takes count from 1 to 0; _working stays true
			// afterwards.
			if (_working && count > 0) {
				count--;
				if(count == 0) {
					on_expire();
				}
			}
		}

		public void start(int count, bool stop_battles) {
			this.count = count;
			this._working = true;
			this._stop_battles = stop_battles;
		}
		public void stop() {
			this._working = false;
		}

		public bool working {
			get {
				return _working;
			}
		}
		public int sec {
			get {
				// Integer division by 60, so count 150 gives 2.
				return count / 60;
			}
		}

		public void on_expire() {
			if (_stop_battles) {
				foreach(var bm in GameLogic.battlemanagers) {
					if(bm != null && bm.running) {
						bm.abort();
                    }
                }
			}
        }







		public void binary_read(BinaryReader br) {
			count = br.ReadInt32();
			_working = br.ReadBoolean();
			if (GameData_World.version_id < 172) { return; }
			_stop_battles = br.ReadBoolean();
		}

		public void binary_write(BinaryWriter bw) {
			bw.Write(count);
			bw.Write(_working);
			if (GameData_World.version_id < 172) { return; }
			bw.Write(_stop_battles);
		}
	}
}
