/*
 * Base for states that stream Context.AllLines to the controller in blocks over
 * Context.ConnectionStream. lineCount is the index of the next unsent line and advances by the
 * number of lines actually taken; lastBlock turns true once the lines run out.
 */
using System;
using System.IO;
using System.Collections.Generic;

namespace TransferXENAXData.Transfer.States
{
	class DownloadState : BaseState
	{
                /// <summary>
                /// Returns 1 after the final block, 0 otherwise, or the error number when writing
                /// fails. A SocketException inside the IOException supplies its socket error code
                /// and message in place of SendDataError.
                /// </summary>
                protected int sendDataBlock(int lines)
                {
                    try
                    {
                        byte[] data = getNextBlock(lines);
                        Context.ConnectionStream.Write(data, 0, data.Length);
                        Context.RaiseOnProgress(lineCount);
                    }
                    catch (IOException ex)
                    {
                        int errIdx = (int)TransferXENAXError.ErrorNr.SendDataError;
                        String errMsg = null;
                        if (ex.InnerException is System.Net.Sockets.SocketException)
                        {
                            System.Net.Sockets.SocketException sockEx = ex.InnerException as System.Net.Sockets.SocketException;
                            errIdx = sockEx.ErrorCode;
                            errMsg = sockEx.Message;
                        }
                        else
                        {
                            errMsg = ex.Message;
                        }
                        Context.RaiseOnError(new TransferXENAXError(errIdx, errMsg));
                        return errIdx;
                    }
                    return lastBlock ? 1 : 0;
                }

                protected void resetLineCount()
                {
                    lineCount = 0;
                }

                private byte[] getNextBlock(int lines)
                {
                    byte[] data;
                    List<byte> dataList = new List<byte>();
                    data = null;
                    for (index = 0; index < lines; index++)
                    {
                        if ((lineCount + index) < Context.AllLines.Count)
                        {
                            byte[] lineData = System.Text.Encoding.UTF8.GetBytes(Context.AllLines[lineCount + index]);
                            foreach (byte b in lineData)
                            {
                                dataList.Add(b);
                            }
                        }
                        else
                        {
                            lineCount += index;
                            lastBlock = true;
                            return data = dataList.ToArray();
                        }
                    }
                    lineCount += lines;

                    return data = dataList.ToArray();
                }
        private int lineCount = 0;
        private int index = 0;
        private bool lastBlock = false;

    }
}
