/*
 * Reads, writes and removes NTFS alternate data streams holding UTF-16 text, addressed as
 * "file:stream", through native file calls. Writes and reads share one static lock, so within the
 * process they never overlap. Writing empty text turns into removal, which deletes both the stream
 * and a sibling file named after the file plus the stream name's extension. A write restores the
 * file's last write time afterwards. Read and write failures are logged rather than thrown, and
 * removal ignores them.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace weldaVo.Work.Tools
{
        public static class WAltDataStreamManager
        {
            /// <summary>
            /// As a plain object lock, this orders calls only within this process, not across
            /// processes.
            /// </summary>
            private static readonly object _lock = new object();

            public static bool WriteAlternateStream(string currentfile, string altStreamName, string text)
            {
                bool result = false;
                // When the file is missing or either name is empty, nothing happens.
                if (!string.IsNullOrEmpty(currentfile) && WorkFile.Exists(currentfile) &&
                    !string.IsNullOrEmpty(altStreamName))
                {
                    if (string.IsNullOrEmpty(text))
                    {
                        RemoveAlternateStream(currentfile, altStreamName);
                        return result;
                    }

                    lock (_lock)
                    {
                        var handle = IntPtr.Zero;
                        var buffer = IntPtr.Zero;
                        try
                        {
                            var streamName = currentfile + ':' + altStreamName;

                            // The last write time is saved first so that it can be put back after
                            // the stream delete and write, which would otherwise change it.
                            var lastWriteUtc = System.IO.File.GetLastWriteTimeUtc(currentfile);

                            // Deleting first discards any old stream content before the new text
                            // is written.
                            NativeMethods.DeleteFile(streamName);

                            // Converted to the FILETIME tick count that FILE_BASIC_INFO expects.
                            long fileTime = lastWriteUtc.ToFileTime();

                            // GENERIC_WRITE, FILE_SHARE_WRITE, CREATE_ALWAYS
                            handle = NativeMethods.CreateFile(streamName, 0x40000000u,
                                    2u, IntPtr.Zero, 2u,
                                    0u, IntPtr.Zero);
                            // The SafeFileHandle is only used to test validity; with ownsHandle
                            // false it never closes the raw handle, which the finally block
                            // closes.
                            var fileHandle = new SafeFileHandle(handle, false);

                            // An invalid handle raises an exception from the last Win32 error,
                            // which the catch below logs.
                            if (fileHandle.IsInvalid)
                                Marshal.ThrowExceptionForHR(Marshal.GetHRForLastWin32Error());
                            else
                            {
                                buffer = Marshal.StringToHGlobalUni(text);

                                // Length counts UTF-16 characters, so the byte count is twice
                                // that. For example, "abc" is 3 characters and 6 bytes, and the
                                // terminating null added by StringToHGlobalUni is not written.
                                uint bytesToWrite = (uint) text.Length;
                                uint lpNumberOfBytesWritten;

                                if (!NativeMethods.WriteFile(handle, buffer, 2 * bytesToWrite, out lpNumberOfBytesWritten,
                                    null))
                                {
                                    if ((2 * bytesToWrite) != lpNumberOfBytesWritten)
                                        throw new System.IO.InvalidDataException(string.Format(
                                            "Bytes written {0} should be {1} for file {2}.", lpNumberOfBytesWritten,
                                            2 * bytesToWrite,
                                            streamName));
                                    throw new System.IO.InvalidDataException("WriteFile() returned false");
                                }

                                NativeMethods.FileInformation fi = new NativeMethods.FileInformation();
                                // Only LastWriteTime is set. The other FILE_BASIC_INFO fields stay
                                // zero, which SetFileInformationByHandle takes as "leave
                                // unchanged".
                                fi.FILE_BASIC_INFO.LastWriteTime = fileTime;

                                NativeMethods.SetFileInformationByHandle(handle,
                                    NativeMethods.FileInformationClass.FileBasicInfo, ref fi,
                                    Marshal.SizeOf(fi.FILE_BASIC_INFO));
                            }
                            // Last access is set to the current local time after the stream has
                            // been written.
                            System.IO.File.SetLastAccessTime(currentfile, DateTime.Now);

                        }
                        catch (Exception x)
                        {
                            Log.PublishException(ExceptionType.Information, x,
                                $"Unable to write profile for '{currentfile}'");
                        }
                        finally
                        {
                            NativeMethods.CloseHandle(handle);
                            handle = IntPtr.Zero;

                            // Runs on every path. FreeHGlobal on a zero pointer does nothing, so a
                            // failure before allocation is harmless here.
                            Marshal.FreeHGlobal(buffer);
                        }    
                    }
                }
                return result;
            }

        /// <summary>
        /// Builds a regular file path next to the file from its directory, its file name and the
        /// stream name's extension. For example, C:\d\a.txt with stream "p.json" gives
        /// C:\d\a.txt.json.
        /// </summary>
        public static string GetWritableAltStreamName(string currentfile, string altStreamName)
        {
            var path = Path.GetDirectoryName(currentfile);
            var filename = Path.GetFileName(currentfile);

            var altStreamFileExt = Path.GetExtension(altStreamName);
            return Path.Combine(path, string.Concat(filename, altStreamFileExt));
        }

        public static StringBuilder ReadAlternateStream(string currentfile, string altStreamName)
        {
            // Invalid input yields null, while a missing stream or a read error yields an empty or
            // partial builder. Callers must tell null apart from empty.
            if (string.IsNullOrEmpty(currentfile) || string.IsNullOrEmpty(altStreamName) ||
                !WorkFile.Exists(currentfile))
            {
                return null;
            }

            lock (_lock)
            {
                IntPtr handle = IntPtr.Zero;
                StringBuilder fileContentSb = new StringBuilder();
                var streamName = currentfile + ':' + altStreamName;
                const int bufferSize = 8192;
                IntPtr pBuf = IntPtr.Zero;

                try
                {
                    SafeFileHandle fileHandle = null;
                    // A value of -1 means the stream does not exist. In that case no handle is
                    // opened and an empty builder is returned.
                    var attributes = NativeMethods.GetFileAttributes(streamName);
                    if (attributes != -1)
                    {
                        // GENERIC_READ, FILE_SHARE_READ, OPEN_EXISTING
                        handle = NativeMethods.CreateFile(streamName, 0x80000000u, 1u,
                            IntPtr.Zero, 3u, 0u, IntPtr.Zero);

                        fileHandle = new SafeFileHandle(handle, false);
                    }
                    
                    if (fileHandle != null && !fileHandle.IsInvalid)
                    {
                        uint bytesRead = 0;

                        // One 8192-byte buffer is reused and zeroed before each read.
                        pBuf = Marshal.AllocHGlobal(bufferSize);

                        do
                        {
                            NativeMethods.ZeroMemory(pBuf, bufferSize);
                            uint cbBytesRead = 0;
                            bytesRead = NativeMethods.ReadFile(handle, pBuf, bufferSize, out cbBytesRead, null);
                            // bytesRead holds ReadFile's success flag, not a count. The count is
                            // in cbBytesRead.
                            if (bytesRead > 0)
                            {
                                if (cbBytesRead > 0)
                                {
                                    // The byte count is halved into UTF-16 characters, so 8192
                                    // bytes give 4096 characters.
                                    fileContentSb.Append(Marshal.PtrToStringUni(pBuf, (int)cbBytesRead / 2));
                                }
                                else
                                {
                                    // A successful zero-byte read marks end of file and ends the
                                    // loop. If nothing was read at all, the stream is empty and
                                    // this is logged as an error.
                                    if (fileContentSb.Length == 0)
                                    {
                                        throw new System.IO.InvalidDataException(
                                            "ReadFile() returned true but read zero bytes");
                                    }

                                    break;
                                }
                            }
                            else
                            {
                                if (cbBytesRead == 0)
                                {
                                    throw new System.IO.InvalidDataException("ReadFile() read zero bytes.");
                                }

                                throw new System.IO.InvalidDataException("ReadFile() returned false");
                            }
                        } while (bytesRead > 0);
                    }
                }
                catch (Exception x)
                {
                    Log.PublishException(ExceptionType.Errors, x, $"Unable to read profile for '{currentfile}'");
                }
                finally
                {
                    if (handle != IntPtr.Zero)
                    {
                        NativeMethods.CloseHandle(handle);
                        handle = IntPtr.Zero;
                    }

                    if (pBuf != IntPtr.Zero)
                    {
                        Marshal.FreeHGlobal(pBuf);
                        pBuf = IntPtr.Zero;
                    }
                }
                // After an error, whatever text was appended before the failure is still returned.
                return fileContentSb;
            }
        }

        public static void RemoveAlternateStream(string currentfile, string altStreamName)
        {
            if (string.IsNullOrEmpty(currentfile) || string.IsNullOrEmpty(altStreamName) ||
                !WorkFile.Exists(currentfile))
            {
                return;
            }
            // Any failure in either delete is swallowed, so the caller gets no signal.
            try
            {

                var streamName = currentfile + ':' + altStreamName;
                // The stream is deleted only if it exists, and the sibling file is checked for
                // separately.
                var attributes = NativeMethods.GetFileAttributes(streamName);
                if (attributes != -1)
                {
                    NativeMethods.DeleteFile(streamName);
                }
                var altStreamFileName = GetWritableAltStreamName(currentfile, altStreamName);
                if (System.IO.File.Exists(altStreamFileName))
                {
                    File.Delete(altStreamFileName);
                }
            }
            catch
            {
            }
        }

        public static bool DefaultAlternateStreamExists(string currentfile, string altStreamName)
        {
            if (string.IsNullOrEmpty(currentfile) || string.IsNullOrEmpty(altStreamName) ||
                !WorkFile.Exists(currentfile))
            {
                return false;
            }
            var streamName = currentfile + ':' + altStreamName;
            // Only the stream is checked, not the sibling file from GetWritableAltStreamName.
            return (NativeMethods.GetFileAttributes(streamName) != -1);
        }
    }
}
