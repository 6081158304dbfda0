/*
 * Plays a tone on a background thread so the caller is not blocked while Console.Beep runs. The
 * constructor checks the frequency and duration ranges, stores the values, and starts the thread
 * that reads them in PlayBeep.
 */
using System;
using System.Threading;

using GlobalCommon.GlobalFunction;

namespace TPManager
{
    /// <summary>
    /// 効果音インスタンス化クラス
    /// </summary>
    public sealed class MyBeep
    {
        //初期値
        private const int FreqMin = 37;         //振動数の最小値[Hz]
        private const int FreqMax = 32767;      //振動数の最大値[Hz]
        private const int DuraMin = 1;          //再生時間の最小値[msec]
        private const int DuraMax = 2147483647; //再生時間の最大値[msec]

        private int Frequency;                  //振動数
        private int Duration;                   //再生時間

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="frequency">振動数[Hz]</param>
        /// <param name="duration">再生時間[msec]</param>
        public MyBeep(int frequency, int duration)
        {
            //値の確認
            if (frequency < FreqMin || FreqMax < frequency ||
                duration < DuraMin || DuraMax < duration)
            {
                //初期値
                return;
            }

            //パラメータ保存
            Frequency = frequency;
            Duration = duration;

            //タスク作成
            try
            {
                // Reached only with values in range; a frequency of 36 or a duration of 0 returns
                // earlier with nothing stored and no thread started.
                Thread task = new Thread(PlayBeep);
                // A background thread does not keep the process running if the process ends before
                // the beep finishes.
                task.IsBackground = true;
                task.Start();
            }
            catch (Exception)
            {
                // Only failures in creating or starting the thread are caught here, because
                // anything Console.Beep throws is raised on the new thread.
                Utility.ErrLogL("Beep play failed.");
            }

            return;
        }

        /// <summary>
        /// beep完了まで時間稼ぎ
        /// </summary>
        private void PlayBeep()
        {
            //beep起動
            Console.Beep(Frequency, Duration);

            return;
        }
    }
}
