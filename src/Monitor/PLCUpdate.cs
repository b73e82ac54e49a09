/*
 * Copies PLC data into the monitor's shared lists in a polling loop. Each round reads the state
 * block and the parking-space block; if either read fails it reconnects instead of copying
 * anything. Otherwise the main block goes to mainBlockInfo, each terminal to Terminal.terminalInfo
 * with unseen terminal IDs added to termUsedMap as false, and each space to parkingSpaceInfo. The
 * loop sleeps plcRefreshInterval between rounds and ends once isClosing is set.
 */
using PLCS7;
using System.Collections.Generic;
using System.Threading;

namespace Monitor
{
    public partial class Monitor
    {
        /// <summary>
        /// 等待 Init 建立PLC连接后，按 plcRefreshInterval 循环读取主块、终端与车位，断线时重连，直到 Stop
        /// </summary>
        internal void PLCUpdate()
        {
            // Polls every 100 ms. If isClosing is set first, the main loop is skipped, so PLC is
            // never used while it is still null.
            while (!isClosing && PLC == null)
            {
                Thread.Sleep(100);
            }
            while (!isClosing)
            {
                List<object> state = PLC.ReadFromPLC(PLCDataType.stateInfo);
                List<object> spaces = PLC.ReadFromPLC(PLCDataType.parkingSpace);
                // Both reads must succeed before anything is copied, so one round never mixes
                // fresh terminal data with old space data. PLCConnect closes and reopens the link,
                // and the next round tries again after the usual sleep.
                if (state == null || spaces == null)
                {
                    PLC.PLCConnect();
                }
                else
                {
                    // Element 0 of a stateInfo read is the main block, and elements 1 to n are the
                    // terminals.
                    mainBlockInfo = (MainBlockStru)state[0];
                    // 列表只增不减，逐个替换元素：终端线程会在其他线程中按下标读取
                    for (int i = 1; i < state.Count; i++)
                    {
                        TerminalStru ts = (TerminalStru)state[i];
                        // State index i maps to list index i - 1. For example, with 2 terminals
                        // stored, i = 3 appends a third, while i = 1 and i = 2 overwrite in place.
                        if (Terminal.Terminal.terminalInfo.Count < i)
                        {
                            Terminal.Terminal.terminalInfo.Add(ts);
                        }
                        else
                        {
                            Terminal.Terminal.terminalInfo[i - 1] = ts;
                        }
                        // Only the first sighting of an ID adds an entry; an existing value is
                        // left as it is.
                        if (!Terminal.Terminal.termUsedMap.ContainsKey(ts.terminalID))
                        {
                            Terminal.Terminal.termUsedMap.Add(ts.terminalID, false);
                        }
                    }
                    for (int i = 0; i < spaces.Count; i++)
                    {
                        // Same grow-or-replace rule as for terminals, but aligned from index 0.
                        if (parkingSpaceInfo.Count <= i)
                        {
                            parkingSpaceInfo.Add((ParkingSpaceStru)spaces[i]);
                        }
                        else
                        {
                            parkingSpaceInfo[i] = (ParkingSpaceStru)spaces[i];
                        }
                    }
                }
                Thread.Sleep(plcRefreshInterval);
            }
        }
    }
}
