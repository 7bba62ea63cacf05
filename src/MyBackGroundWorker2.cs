/*
 * Wraps a BackgroundWorker so a task runs off the thread that built the object, with that thread's
 * culture, and reports back through callbacks raised by the BackgroundWorker. Work comes either
 * from the start and end delegates given to the constructor, or from Run(Delegate, ...) together
 * with SetCallbackFinish and SetReturnParams. From inside the worker, Notify and NotifyLock hand a
 * callback to the starting thread through progress reports, and NotifyLock also waits until that
 * callback has run. RunAndLockForm instead keeps its caller in its own message loop, with a form
 * disabled, until the work completes.
 */
using System;
using System.Threading;
using System.ComponentModel;
using MyDelegato;
using System.Windows.Forms;
using System.Windows;

namespace BrivoNia
{
    public class MyBackgroundWorker2
    {
        private BackgroundWorker backWork;
        private Thread MySelf;
        /// <summary>
        /// Thread that constructed the object; Run copies its culture onto the worker thread so
        /// formatting and resource lookup match.
        /// </summary>
        private Thread MyParent;
        private MyBackStartDelegate StartRef;
        private MyBackEndDelegate EndRef;


        /// <summary>
        /// Starts at a count of zero with a maximum of one: NotifyLock waits on it, and
        /// ReportProgress_cb releases it once for each locking notice.
        /// </summary>
        private Semaphore mylock;
        public bool ignoreMSG;
        public delegate void MyBackEndDelegate(MyBackgroundWorker2 my);
        public delegate void MyBackStartDelegate(MyBackgroundWorker2 my);
        // Funcion a ejecutar durante el RunWorkerCompleted
        private Delegate delegate_finish;
        private object[] finish_params;
        // Funcion a ejecutar por delante
        private Delegate delegate_entry;
        private object[] args_entry;

        /// <summary>
        /// True only while RunAndLockForm is pumping messages; the completion callback clears it to
        /// end that loop.
        /// </summary>
        private bool inModalWait;

        void Run(Object t, DoWorkEventArgs args)
        {
            MySelf = Thread.CurrentThread;
            MySelf.CurrentCulture = MyParent.CurrentCulture;
            MySelf.CurrentUICulture = MyParent.CurrentUICulture;

            // StartRef takes priority when set; delegate_entry is used only otherwise, and an
            // exception from it shows the message and ends the process with exit code 0.
            if (StartRef != null)
                StartRef(this);
            else
                try
                {
                    delegate_entry.DynamicInvoke(args_entry);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message);
                    Environment.Exit(0);
                }
            // Cleared as the work ends, so RunAndLockForm's loop goes back to dispatching every
            // message, including the one that delivers the completion callback.
            ignoreMSG = false;
        }

        public void SetCallbackFinish(Delegate delegate_finish)
        {
            this.delegate_finish = delegate_finish;
        }

        public void SetReturnParams(params object[] finish_params)
        {
            this.finish_params = finish_params;
        }
        // Este cb es disparado desde el hilo padre al ser disparado EndInvoke
        void RunWorkerCompleted_cb(Object t, RunWorkerCompletedEventArgs args)
        {
            // In RunAndLockForm mode, completion only ends the wait; neither EndRef nor
            // delegate_finish is called.
            if (inModalWait)
            {
                inModalWait = false;
                return;
            }

            if (EndRef != null)
                EndRef(this);
            else if (delegate_finish != null)
                delegate_finish.DynamicInvoke(finish_params);
        }

        void ReportProgress_cb(Object t, ProgressChangedEventArgs args)
        {
            ignoreMSG = false;
            // Each notice carries its own delegate, parameters and release flag, so a later
            // notice cannot overwrite one still waiting to be handled.
            object[] aviso = (object[])args.UserState;
            ((Delegate)aviso[0]).DynamicInvoke((object[])aviso[1]);
            // Only NotifyLock notices carry true here, so only they release the worker thread
            // blocked on mylock, and only after their callback has run.
            if ((bool)aviso[2])
            {
                mylock.Release(1);
            }
        }

        public void Run(Delegate delegate_entry, params object[] args_entry)
        {
            inModalWait = false;
            this.args_entry = args_entry;
            this.delegate_entry = delegate_entry;
            // If a StartRef was given to the constructor, DoWork still calls it, and the delegate
            // stored here is ignored.
            backWork.RunWorkerAsync();
        }

        public void Run()
        {
            inModalWait = false;
            // Without a StartRef this overload starts nothing; Run(Delegate, ...) is needed in
            // that case.
            if (StartRef != null)
                backWork.RunWorkerAsync();
        }


        // Bien es cierto que este no es estrictamente un BackgroundWorker, ya que hay un Form por delante,
        //   pero el resto de semántica es la misma

        public void RunAndLockForm(System.Windows.Forms.Form f)
        {
            inModalWait = true;
            bool formEna = false;
            WinExports.NativeMessage msg = new WinExports.NativeMessage();
            // Only a form that was enabled gets disabled and later re-enabled, so an already
            // disabled form stays disabled.
            if (f != null && f.Enabled)
            {
                formEna = true;
                f.Enabled = false;
            }
            backWork.RunWorkerAsync();
            while (inModalWait)
            {
                WinExports.GetMessage(out msg, IntPtr.Zero, 0, 0);
                // While ignoreMSG is set, messages are still pulled but dropped, except paint and
                // timer messages, which run, and a quit message, which stops the wait.
                if (ignoreMSG)
                {
                    if (msg.msg == 0x0012) // WM_QUIT
                        break;
                    if (msg.msg == 0x000F || msg.msg == 0x0113) // WM_PAINT, WM_TIMER
                    {
                        WinExports.TranslateMessage(ref msg);
                        WinExports.DispatchMessage(ref msg);
                    }
                }
                else
                {
                    WinExports.TranslateMessage(ref msg);
                    WinExports.DispatchMessage(ref msg);
                }
            }
            if (f != null)
                if (formEna)
                    f.Enabled = true;
        }

        private void Setup_MyBackgroundWorker2()
        {
            MyParent = Thread.CurrentThread;
            backWork = new BackgroundWorker();

            backWork.DoWork += new DoWorkEventHandler(this.Run);
            backWork.RunWorkerCompleted += new RunWorkerCompletedEventHandler(this.RunWorkerCompleted_cb);
            backWork.ProgressChanged += new ProgressChangedEventHandler(this.ReportProgress_cb);
            backWork.WorkerSupportsCancellation = true;
            backWork.WorkerReportsProgress = true;
            mylock = new Semaphore(0, 1);   // Creamos semaforo bloqueado
        }

        public MyBackgroundWorker2(MyBackStartDelegate dowork, MyBackEndDelegate runwork)
        {
            Setup_MyBackgroundWorker2();
            this.StartRef = dowork;
            this.EndRef = runwork;
        }

        public MyBackgroundWorker2(MyBackStartDelegate dowork)
        {
            Setup_MyBackgroundWorker2();
            this.StartRef = dowork;
        }

        public MyBackgroundWorker2()
        {
            Setup_MyBackgroundWorker2();
        }

        public void Notify(Delegate callback_delegate, params object[] callback_params)
        {
            // Returns at once; the callback runs later, when ReportProgress_cb handles the notice.
            // The progress value 0 is never read.
            backWork.ReportProgress(0, new object[] { callback_delegate, callback_params, false });
        }


        /// <summary>
        /// Call only from the worker: it blocks its caller until ReportProgress_cb has run the
        /// callback, so calling it from the starting thread would wait forever.
        /// </summary>
        public void NotifyLock(Delegate callback_delegate, params object[] callback_params)
        {
            backWork.ReportProgress(0, new object[] { callback_delegate, callback_params, true });
            mylock.WaitOne(); // Bloqueamos el hilo mientras este proceso no se haya completado
        }
    }
}
