/*
 * Provides a thread-safe first-in, first-out queue of objects built on BlockingCollection over a
 * ConcurrentQueue. Producers call Enqueue; consumers call Dequeue, either blocking or with a
 * timeout. Library exceptions are caught and printed, so callers get null, false or 0 instead of
 * an exception. Each operation also prints the queue count.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;

namespace parkMonitor.tools
{
     public class BlockingQueue
    {           
          /// <summary>
          /// No capacity is given, so the collection is unbounded and Add never waits.
          /// </summary>
          private BlockingCollection<object> bQueue = new BlockingCollection<object>(new ConcurrentQueue<object>());


          public void Enqueue(Object message)

            {

                try

                {

                    // After CompleteAdding has been called, Add throws InvalidOperationException,
                    // which is handled below.
                    bQueue.Add(message);

                     // Another thread may change the queue between Add and this read, so the
                     // printed count is only a snapshot.
                     Console.WriteLine("入队后连接池个数：" + bQueue.Count);
                 }
                catch (ObjectDisposedException objectDisposedException)

                {

                    Console.WriteLine(objectDisposedException.Message+"对象已被释放");

                }

                catch (InvalidOperationException invalidOperation)

                {

                    Console.WriteLine(invalidOperation.Message+"已标记为已完成添加操作或队列未接收该项");

                }

            }

            public Object Dequeue()

            {

                Object message = null;

                try

                {

                     // Blocks until an item is available. A null result means either an exception
                     // or a null item that was enqueued.
                     message = bQueue.Take();

                      

                    Console.WriteLine("出队后连接池个数：" + bQueue.Count);

                 }

                catch (ObjectDisposedException objectDisposedException)
                {
                    Console.WriteLine(objectDisposedException.Message + "对象已被释放");

                }
                catch (InvalidOperationException invalidOperation)
                {
                    Console.WriteLine(invalidOperation.Message+"队列为空，无法获取");
                }

                return message;

            }

            /// <summary>
            /// Returns false with item left null on timeout. A timeout of -1 waits indefinitely;
            /// any other negative value is caught and also returns false.
            /// </summary>
            public Boolean Dequeue(out Object item, int millisecondsTimeout)

            {

                 Boolean result = false;

                try

                {

                    result = bQueue.TryTake(out item, millisecondsTimeout);

                    // Printed on both success and timeout.
                    Console.WriteLine("出队后连接池个数超时：" + bQueue.Count);

                 }

                catch (ObjectDisposedException objectDisposedException)
                {
                    
                    Console.WriteLine(objectDisposedException.Message + "对象已被释放,连接池为空");

                    item = null;

                    result = false;

                }

                catch (ArgumentOutOfRangeException  argumentOutOfRangeException)

                 {

                     Console.WriteLine(argumentOutOfRangeException.Message + "millisecondsTimeout为-1表无期限超时，不能为非-1的负数");

                      item = null;

                    result = false;

                }

                return result;

            }

            public int Count()
            {
                int count = 0;

                try
                {
                    count = bQueue.Count();

                    Console.WriteLine("调用Count方法后" + count);
                }
                    catch (ObjectDisposedException objectDisposedException)
                    {
                         Console.WriteLine(objectDisposedException.Message + "对象已被释放");   
     
                     }

                // Returns 0 if the collection has been disposed.
                return count;
             }  

    }
}
