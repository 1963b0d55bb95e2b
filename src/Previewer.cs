/*
 * Loads photo previews away from the caller's thread. Callers enqueue a photo, a callback and a
 * size from any thread. A background listener thread polls the queue and starts one worker thread
 * at a time. Each worker dequeues one item, asks the photo for a preview and invokes the callback
 * asynchronously with the bitmap. Dispose waits for the running worker and then stops the listener
 * loop.
 */
using System;
using System.Drawing;
using System.Collections;
using System.Threading;
using System.Windows.Forms;
using System.Drawing.Imaging;

using Quarevel.Utils;

namespace AldeFen
{
    // class to load previews asynchronously in a follow-on thread
    public class Previewer : IDisposable
    {
        /// <summary>
        /// Receives null when the preview could not be produced.
        /// </summary>
        public delegate void PreviewLoadedHandler(Bitmap preview);

        private class PreviewQueueItem
        {
            private PreviewLoadedHandler callBack;
            private PhotoImage photo;
            /// <summary>
            /// Requested preview width and height, handed straight to GetPreview.
            /// </summary>
            internal int w, h;

            public PhotoImage Photo
            {
                get
                {
                    return photo;
                }
            }

            public PreviewLoadedHandler CallBack
            {
                get
                {
                    return callBack;
                }
            }

            internal PreviewQueueItem(PhotoImage photo, PreviewLoadedHandler callBack, int w, int h)
            {
                this.photo = photo;
                this.callBack = callBack;
                this.w = w;
                this.h = h;
            }

            /// <summary>
            /// Defaults the preview size to 120 by 90.
            /// </summary>
            internal PreviewQueueItem(PhotoImage photo, PreviewLoadedHandler callBack)
                : this(photo, callBack, 120, 90)
            {
            }
        }

        /// <summary>
        /// Shared by callers and the worker; every Enqueue and Dequeue takes this queue's lock.
        /// </summary>
        private Queue photoQueue;

        /// <summary>
        /// Volatile so the listener loop sees Dispose setting it to null.
        /// </summary>
        private volatile Thread listenerThread;
        /// <summary>
        /// Set only while a worker runs, so Dispose can find it and join it.
        /// </summary>
        private Thread workerThread;

        public Previewer()
        {
            photoQueue = new Queue();

            listenerThread = new Thread(new ThreadStart(ImageListener));
            listenerThread.IsBackground = true;
            listenerThread.Start();
        }

        public void AddPhoto(PhotoImage photo, PreviewLoadedHandler callBack, int w, int h)
        {
            lock (photoQueue)
            {
                photoQueue.Enqueue(new PreviewQueueItem(photo, callBack, w, h));
            }
        }

        public void AddPhoto(PhotoImage photo, PreviewLoadedHandler callBack)
        {
            AddPhoto(photo, callBack, 120, 90);
        }

        public void AddPhoto(string photoFileName, PreviewLoadedHandler callBack, int w, int h)
        {
            PhotoImage photo = new PhotoImage(photoFileName, false);

            AddPhoto(photo, callBack, w, h);
        }

        public void AddPhoto(string photoFileName, PreviewLoadedHandler callBack)
        {
            AddPhoto(photoFileName, callBack, 120, 90);
        }

        private void LoadNextPreview()
        {
            PreviewQueueItem item = null;
            Bitmap preview = null;

            try
            {
                PhotoImage photo;

                try
                {
                    lock (photoQueue)
                    {
                        // An item is expected here because the listener starts a worker only when
                        // Count is above zero, and only one worker runs at a time.
                        item = (PreviewQueueItem)photoQueue.Dequeue();
                    }

                    photo = item.Photo;

                    if (photo != null)
                        preview = photo.GetPreview(item.w, item.h);
                }
                catch (Exception)
                {
                }
            }
            finally
            {
                // Runs in finally, so the callback fires even when loading failed.
                item.CallBack.BeginInvoke(preview, null, null);
            }
        }

        private void ImageListener()
        {
            while (listenerThread != null)
            {
                // Joining each worker before checking again serves items one at a time, in queue
                // order.
                if (photoQueue.Count > 0)
                {
                    Thread worker = new Thread(new ThreadStart(LoadNextPreview));
                    worker.Start();
                    workerThread = worker;
                    worker.Join();

                    workerThread = null;
                }
            }
        }

        public void Dispose()
        {
            // Copied to a local because the listener may clear the field at any moment.
            Thread worker = workerThread;
            if (worker != null)
            {
                worker.Join();
                workerThread = null;
            }
            if (listenerThread != null)
            {
                // The listener exits at its next loop check; items still queued are not loaded.
                listenerThread = null;
            }
        }
    }
}
