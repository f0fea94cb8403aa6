/*
 * Queues HTTP requests and lets a background worker thread release them under a slot budget in
 * which each long request costs several short slots. It also builds multipart bodies from byte
 * arrays and file streams. Execute puts a task into the long or short queue and wakes the worker.
 * The worker dequeues tasks while slots remain and sets each task's wait handle; a thread-pool
 * callback then runs the request and hands the slot back through TaskCompleted. Starting and
 * cancelling race through a shared ended flag, so only one of them proceeds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Net.Security;
using Debug = SyncLib.Debug;
using System.Globalization;
using System.Security.Authentication;
using System.Diagnostics;

namespace StockSubmitter.Net {
	/// <summary>
	/// Pairs a value with the request it came from.
	/// </summary>
	internal class ValueWithRequest<T> {
		public readonly T Value;
		public readonly HTTPRequest Request;

		public ValueWithRequest(T val,HTTPRequest req) {
			Value=val;
			Request=req;
		}
	}

	/// <summary>
	/// Describes one upload file, given either by a file path or by an open stream, in which case
	/// Path is null.
	/// </summary>
	internal class HTTPRequestFile {
		public HTTPRequestFile(string name,string path,string type,bool fake) {
			this.Name=name;
			this.Path=path;
			this.Type=type;
			this.Fake=fake;
		}
		public HTTPRequestFile(string name,Stream fs,string type,bool fake) {
			this.Name=name;
			this.Path=null;
			this.Type=type;
			this.Fake=fake;

			this.Stream=fs;
		}
		/// <summary>
		/// The copy shares the same Stream object; the stream's contents are not duplicated.
		/// </summary>
		public HTTPRequestFile(HTTPRequestFile copy) {
			this.Name=copy.Name;
			this.Path=copy.Path;
			this.Type=copy.Type;
			this.Stream=copy.Stream;
			this.Fake=copy.Fake;
		}
		public string Name { get; }
		public string Path { get; }
		public Stream Stream { get; private set; }
		public string Type { get; }
		public bool Fake { get; }

		/// <summary>
		/// Drops the reference only; the stream is not closed or disposed here.
		/// </summary>
		public void ReleaseMemory() {
			this.Stream=null;
		}
	}

	/// <summary>
	/// Per-request gate: the worker sets the manual-reset handle once a slot is granted, and
	/// Canceled lets GetNextTask discard the task from its queue head.
	/// </summary>
	internal class HTTPRequestTask {
		public HTTPRequestTask() {
			this.WaitHandle=new EventWaitHandle(false,EventResetMode.ManualReset);
			this.Canceled=false;
		}
		public EventWaitHandle WaitHandle { get; }
		public bool Canceled { get; set; }
	}

	internal class HTTPRequestManager {
		LinkedList<HTTPRequestTask> longqueue;
		LinkedList<HTTPRequestTask> shortqueue;

		object locker;
		/// <summary>
		/// Number of short slots that one long request occupies.
		/// </summary>
		readonly int longreqweight;
		int freeshortthreads;
		int freelongthreads;
		Thread worker;
		readonly EventWaitHandle wh;

		public HTTPRequestManager(int maxthreads,int longreqweight , string cookiepath) {
			HTTPRequest.Init(cookiepath);

			this.longreqweight = longreqweight;
			// Example: maxthreads 8 and weight 4 give 2 long slots and 8 short slots; granting one
			// long request leaves 1 long slot and 4 short slots.
			this.freelongthreads = maxthreads / longreqweight;
			this.freeshortthreads = maxthreads;
			this.longqueue = new LinkedList<HTTPRequestTask>();
			this.shortqueue = new LinkedList<HTTPRequestTask>();
			// Auto-reset, so each Set wakes the worker for one pass; Execute and TaskCompleted
			// both set it.
			this.wh=new EventWaitHandle(false,EventResetMode.AutoReset);

			this.locker = new object();
			this.worker = new Thread(Worker);
			// STA is set only on Windows; background status keeps this thread from holding the
			// process open.
			if(OperatingSystem.IsWindows())
				this.worker.SetApartmentState(ApartmentState.STA);
			this.worker.IsBackground=true;
			this.worker.Start();
		}

		/// <summary>
		/// Returns the slots taken in GetNextTask: a long request gives back one long slot plus
		/// longreqweight short slots.
		/// </summary>
		void TaskCompleted(bool islong) {
			lock(this.locker) {
				if(islong) {
					this.freelongthreads++;
					this.freeshortthreads+=this.longreqweight;
				} else
					this.freeshortthreads++;
			}
			this.wh.Set();
		}

		/// <summary>
		/// The returned task completes with the request's result, or is canceled if the request
		/// task is canceled. It resolves to RequestAborted if the token fires before the request
		/// starts. Unless preservedata is true, the request's memory is released after it finishes
		/// or is cancelled.
		/// </summary>
		public Task<HTTPRequestResult> Execute(HTTPRequest req,bool islong,CancellationToken token,bool preservedata = false) {
			DateTime start;
			TaskCompletionSource<HTTPRequestResult> tasksrc = new TaskCompletionSource<HTTPRequestResult>();
			HTTPRequestTask task = new HTTPRequestTask();
			RegisteredWaitHandle rwh = null;
			CancellationTokenRegistration ctr = default;
			object lckr = new object();
			// ended is shared by the start callback and the cancellation callback under lckr;
			// whichever takes it first proceeds and the other returns.
			bool ended = false;
			bool queued = false;

			// Upload bodies and long requests are logged as -cut- instead of their post data.
			Debug.DTrace.Log(req.GetStockID(),"Request started: " + req.Parameters.Method.ToString().ToUpperInvariant() + " " + req.Parameters.URL + " [POST " + (req.Parameters.HasUploadProgressHandler || req.Parameters.IsLong ? "-cut-" : req.Parameters.GetPostForReport()) + "] Headers [" + String.Join(" | ",req.Parameters.CustomHeaders) + "]");

			// With timeout -1 and executeOnlyOnce true, the callback fires once, when the worker
			// sets the task's handle.
			rwh=ThreadPool.RegisterWaitForSingleObject(task.WaitHandle,(object state,bool timedout) => {
				lock(lckr) {
					if(ended)
						return;
					ended=true;
				}

				rwh.Unregister(task.WaitHandle);

				start=DateTime.Now;
				req.ExecuteWithClient(token).ContinueWith((Task<HTTPRequestResult> tsk) => {
					// Disposing the registration first stops a later token cancellation from
					// running its callback for a request that already started.
					ctr.Dispose();
					if(!preservedata)
						req.ReleaseMemory();

					if(tsk.IsCanceled)
						tasksrc.TrySetCanceled();
					else {
						Debug.DTrace.Log(req.GetStockID(),"Request finished: " + req.Parameters.Method.ToString().ToUpperInvariant() + " " + req.Parameters.URL + " (" + (DateTime.Now-start).TotalSeconds.ToString("F01",CultureInfo.InvariantCulture) + ")");
						tasksrc.TrySetResult(tsk.Result);
					}

					if(!task.Canceled)
						TaskCompleted(islong);
				},TaskScheduler.Default);
			},null,-1,true);

			// If the token is already cancelled, Register runs this at once while queued is still
			// false. The task is then enqueued already marked Canceled, and GetNextTask discards
			// it.
			ctr=token.Register(() => {
				if(!preservedata)
					req.ReleaseMemory();

				Debug.DTrace.Log(req.GetStockID(),"Request canceled: " + req.Parameters.URL);
				lock(lckr) {
					if(ended)
						return;
					ended=true;
				}

				lock(this.locker) {
					task.Canceled=true;
					// A task the worker already took out of its queue holds a slot that no request
					// will give back now.
					if(queued && !(islong ? this.longqueue : this.shortqueue).Contains(task))
						TaskCompleted(islong);
				}

				// The pending wait is unregistered, and the caller gets RequestAborted instead of
				// a cancelled task.
				rwh.Unregister(task.WaitHandle);

				tasksrc.TrySetResult(HTTPRequestResult.RequestAborted);
			});

			// queued is set under the same lock as the insertion, so the cancellation check sees
			// the task either still in its queue or already taken by the worker.
			lock(this.locker) {
				queued=true;
				if(islong) {
					// Priority requests go to the front of their queue.
					if(req.Parameters.Priority)
						this.longqueue.AddFirst(task);
					else
						this.longqueue.AddLast(task);
				} else {
					if(req.Parameters.Priority)
						this.shortqueue.AddFirst(task);
					else
						this.shortqueue.AddLast(task);
				}
			}
			wh.Set();

			return tasksrc.Task;
		}

		/// <summary>
		/// Canceled tasks are removed only from the head of each queue, and long requests get a
		/// slot before short ones. Returns null when no queue has both a waiting task and a free
		/// slot.
		/// </summary>
		HTTPRequestTask GetNextTask() {
			lock(this.locker) {
				while(this.longqueue.Count > 0 && this.longqueue.First.Value.Canceled)
					this.longqueue.RemoveFirst();

				while(this.shortqueue.Count > 0 && this.shortqueue.First.Value.Canceled)
					this.shortqueue.RemoveFirst();

				if(this.freelongthreads > 0 && this.longqueue.Count > 0) {
					this.freelongthreads--;
					this.freeshortthreads-=this.longreqweight;
					HTTPRequestTask task = this.longqueue.First.Value;
					this.longqueue.RemoveFirst();
					return task;
				}

				if(this.freeshortthreads > 0 && this.shortqueue.Count > 0) {
					this.freeshortthreads--;
					HTTPRequestTask task = this.shortqueue.First.Value;
					this.shortqueue.RemoveFirst();
					return task;
				}
			}

			return null;
		}

		/// <summary>
		/// Each pass waits 50 ms, hands out every grantable task, then waits up to 100 ms for wh.
		/// </summary>
		void Worker() {
			while(true) {
				Thread.Sleep(50);

				HTTPRequestTask task;
				while((task=this.GetNextTask()) != null) {
					task.WaitHandle.Set();
				}

				this.wh.WaitOne(100);
			}
		}
	}

	/// <summary>
	/// One piece of a multipart body, held either as a byte array or as a file accessor's stream.
	/// </summary>
	internal class HTTPRequestMultipartChunk {
		SyncLib.FS.FileAccessor facc;
		byte[] buffer;

		public HTTPRequestMultipartChunk(byte[] buffer) {
			this.buffer=buffer;
			this.Length=buffer.Length;
			this.Type=HTTPRequestMultipartChunkTypes.Buffer;
		}

		public HTTPRequestMultipartChunk(SyncLib.FS.FileAccessor facc) {
			this.facc=facc;
			this.Length=facc.Stream.Length;
			this.Type=HTTPRequestMultipartChunkTypes.Stream;
		}

		public HTTPRequestMultipartChunkTypes Type { get; }
		public long Length { get; }

		/// <summary>
		/// Copies length bytes from offset within this chunk into dst at dstoffset. Returns false
		/// without copying if the range runs past the chunk's end. The stream is sought only when
		/// its position differs, so consecutive reads stay sequential.
		/// </summary>
		public bool Read(byte[] dst,int dstoffset,long offset,int length) {
			if(offset+length > this.Length)
				return false;

			switch(this.Type) {
				case HTTPRequestMultipartChunkTypes.Buffer: {
						Array.Copy(this.buffer,offset,dst,dstoffset,length);
						break;
					}
				default: {
						if(this.facc.Stream.Position != offset)
							this.facc.Stream.Seek(offset,SeekOrigin.Begin);
						this.facc.Stream.ReadExactly(dst,dstoffset,length);
						break;
					}
			}

			return true;
		}

		/// <summary>
		/// The file is released only when autoreleasestreams is true; otherwise the accessor is
		/// just dropped.
		/// </summary>
		public void Dispose(bool autoreleasestreams) {
			switch(this.Type) {
				case HTTPRequestMultipartChunkTypes.Stream: {
						if(this.facc!=null) {
							if(autoreleasestreams) {
								this.facc.ReleaseFile();
							}
							this.facc=null;
						}
						break;
					}
				default: {
						this.buffer=null;
						break;
					}
			}
		}
	}

	/// <summary>
	/// Builds a body as an ordered list of chunks. Byte arrays written in a row are held in buffers
	/// and merged into one chunk when a file is added or Flush runs. Length counts only merged
	/// chunks, so Flush must come before Read, GetData or CreateStream.
	/// </summary>
	public class HTTPRequestMultipartPost {
		List<HTTPRequestMultipartChunk> chunks;
		List<byte[]> buffers;

		public HTTPRequestMultipartPost() {
			this.chunks=new List<HTTPRequestMultipartChunk>();
			this.buffers=new List<byte[]>();
			this.Length=0;
		}

		void MergeBuffersAsChunk() {
			int i,lk=this.buffers.Count;
			long bytelength = 0;

			if(lk==0)
				return;

			for(i=0;i<lk;++i)
				bytelength+=this.buffers[i].Length;

			byte[] mergebuffer = new byte[bytelength];
			for(long ofs = i= 0;i<lk;++i) {
				Array.Copy(this.buffers[i],0,mergebuffer,ofs,this.buffers[i].Length);
				ofs+=this.buffers[i].Length;
			}

			this.buffers.Clear();

			lock(this.chunks) {
				this.chunks.Add(new HTTPRequestMultipartChunk(mergebuffer));
				this.Length+=bytelength;
			}
		}

		/// <summary>
		/// Keeps the caller's array itself, so changes to it before the next merge reach the body.
		/// </summary>
		public void Write(byte[] data) {
			if(data==null)
				throw new ArgumentNullException("data");
			this.buffers.Add(data);
		}

		/// <summary>
		/// Copies the slice, so the caller may reuse data afterwards.
		/// </summary>
		public void Write(byte[] data,int ofs,int length) {
			byte[] newdata = new byte[length];
			Array.Copy(data,ofs,newdata,0,length);
			this.buffers.Add(newdata);
		}

		public void Write(SyncLib.FS.FileAccessor facc) {
			this.MergeBuffersAsChunk();
			lock(this.chunks) {
				this.chunks.Add(new HTTPRequestMultipartChunk(facc));
				this.Length+=facc.Stream.Length;
			}
		}

		public void Flush() {
			this.MergeBuffersAsChunk();
		}

		/// <summary>
		/// Fills buffer from body offset ofs by walking the chunks and copying each overlap.
		/// Example: with chunks of 10 and 20 bytes, ofs 5 and length 10, the first chunk gives
		/// base1 5 and base2 0 and copies 5 bytes. The second gives base1 0 and base2 5 and copies
		/// 5 more. Returns false if any chunk refuses its range.
		/// </summary>
		public bool Read(byte[] buffer,long ofs,int length) {
			lock(this.chunks) {
				long chunkstartofs = 0,endofs=ofs+length;
				int i,lk=this.chunks.Count;
				for(i=0;i<lk;++i) {
					if(chunkstartofs >= endofs)
						break;

					if(chunkstartofs+this.chunks[i].Length > ofs) {
						long base1 = (chunkstartofs >= ofs ? 0 : ofs-chunkstartofs);
						int base2 = (int)(chunkstartofs-ofs+base1);

						if(this.chunks[i].Read(buffer,base2,base1,(int)Math.Min(length-base2,this.chunks[i].Length-base1))==false)
							return false;
					}
					chunkstartofs+=this.chunks[i].Length;
				}
			}

			return true;
		}

		public void Dispose(bool autoreleasestreams) {
			lock(this.chunks) {
				int i,lk=this.chunks.Count;
				for(i=0;i<lk;++i)
					this.chunks[i].Dispose(autoreleasestreams);
				this.chunks.Clear();
			}
		}

		public long Length { get;private set; }

		/// <summary>
		/// The returned stream's Position is left at its end after the write.
		/// </summary>
		public MemoryStream CreateStream() {
			MemoryStream ms = new MemoryStream();
			byte[] buffer = new byte[this.Length];
			this.Read(buffer,0,(int)this.Length);
			ms.Write(buffer,0,(int)this.Length);
			ms.Flush();
			return ms;
		}
		public byte[] GetData() {
			byte[] buffer = new byte[this.Length];
			this.Read(buffer,0,(int)this.Length);
			return buffer;
		}
	}
}
