/*
 * Delivers ParseMessage objects to the backend, with retries that survive restarts. SendKeyToParse
 * writes each message as one line to the queued file and puts it in an in-memory queue. A
 * System.Timers timer then drains the queue into background POSTs, with at most ten in flight. A
 * message whose POST returns 200 or 201 has its line removed from the file; any other result puts
 * it back in the queue for a later tick. The single instance reloads every line of the file into
 * the queue when it is created, so messages unsent at exit are tried again.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using MapView.ParseRest;
using RestSharp;
using Timer = System.Timers.Timer;
using ElapsedEventArgs = System.Timers.ElapsedEventArgs;
using ElapsedEventHandler = System.Timers.ElapsedEventHandler;
using MapView.Data;

namespace MapView.Utils
{
    public class SendToParse
    {

        private static SendToParse _instance;
        public const int PARSE_SEND_PERIOD = 20000;
        public const int PARSE_SEND_PERIOD_LIVE = 60000;

        readonly Timer _parseSendTimer;
        readonly double _timerInterval;

        private const int PARSE_SEND_TIMEOUT = 12000;

        /// <summary>
        /// Caps concurrent sends. _threadCount rises when a send starts and falls in its response
        /// callback, both under the queue lock.
        /// </summary>
        private const int THREAD_LIMIT = 10;
        private int _threadCount = 0;

        /// <summary>
        /// Created on first access with a 20 s period in internal mode and 60 s otherwise; the
        /// choice then holds for the process.
        /// </summary>
        public static SendToParse SendToParseInstance
        {
            get
            {
                if (_instance == null)
                {
                    if (AppWideCode.InternalMode)
                    {
                        _instance = new SendToParse(PARSE_SEND_PERIOD);
                    }
                    else
                    {
                        _instance = new SendToParse(PARSE_SEND_PERIOD_LIVE);
                    }
                }
                return _instance;
            }
        }

        /// <summary>
        /// Also serves as the lock for the queued file and for _threadCount.
        /// </summary>
        readonly Queue _theQueue = new Queue();
        private bool _debugFlag = true;

        SendToParse(double interval)
        {
            _parseSendTimer = new Timer();
            _parseSendTimer.Enabled = true;
            _timerInterval = interval;
            _parseSendTimer.Interval = _timerInterval;
            _parseSendTimer.Elapsed += ParseSendTimerElapsed;
            foreach (var queued in ReadObjectsFromFile())
                _theQueue.Enqueue(queued);

        }

        void ParseSendTimerElapsed(object sender, ElapsedEventArgs e)
        {
            // Restores the normal period after EnqueuAndSendParseMessage shortened it to one
            // second.
            _parseSendTimer.Interval = _timerInterval;
            lock (_theQueue)
            {
                // Stops when the queue is empty or ten sends are pending; the rest wait for a
                // later tick.
                while (_theQueue.Count > 0 && _debugFlag && _threadCount < THREAD_LIMIT)
                {
                    var objectToSend = (ParseMessage) _theQueue.Dequeue();
                    Task.Factory.StartNew(() => SendObject(objectToSend));
                    _threadCount++;
                }
            }
        }

        public void SendKeyToParse(ParseMessage keyObjectToSend)
        {
            // The serialized text plus a newline is both the file line and the duplicate key. If
            // that exact text already appears in the file it is not written again, though the
            // message is still queued.
            string keyFromSerializedObject = ParseMessages.ParseMessageToString(keyObjectToSend) + Environment.NewLine;
            string file = GuideUtils.GetQueuedFilePath();
            lock (_theQueue)
            {
                if (!File.Exists(file))
                {
                    File.AppendAllText(file, keyFromSerializedObject);
                }
                else
                {
                    string wholeFile = File.ReadAllText(file);
                    if (wholeFile.IndexOf(keyFromSerializedObject) == -1)
                    {
                        File.AppendAllText(file, keyFromSerializedObject);
                    }
                }
            }
            EnqueuAndSendParseMessage(keyObjectToSend);
        }

        private void EnqueuAndSendParseMessage(ParseMessage objectToSend)
        {
            lock (_theQueue)
            {
                _theQueue.Enqueue(objectToSend);
            }
            // Shortens the next tick to one second so a new message goes out soon; the timer
            // handler then resets the period.
            _parseSendTimer.Interval = 1000;
        }

        private void SendObject(ParseMessage objectToSend)
        {
            bool success = false;
            var client = JaRestClient.CreateClientForParseMessage(ParseMessages.GetParseMessageClassName());
            var request = new JaRestRequest(PARSE_SEND_TIMEOUT);
            request.Method = Method.POST;
            request.AddJsonBody(objectToSend.Properties);
            var task =
                client.ExecuteAsync(request, (response) =>
                {
                    // Only 200 and 201 count as success. A timeout or network error has neither
                    // status, so the message is requeued without limit.
                    if (response.StatusCode == System.Net.HttpStatusCode.OK || response.StatusCode == System.Net.HttpStatusCode.Created)
                    {
                        success = true;
                    }
                    lock (_theQueue)
                    {
                        if (!success)
                        {
                            _theQueue.Enqueue(objectToSend);

                        }
                        else
                        {
                            DeleteObjectFromQueuedFile(objectToSend);
                        }
                        if (_threadCount > 0)
                        {
                            _threadCount--;
                        }
                    }
                });
        }

        private void DeleteObjectFromQueuedFile(ParseMessage objectToDelete)
        {
            // Removes every line containing the serialized text, so duplicate lines for one
            // message go together.
            string keyFromSerializedObject = ParseMessages.ParseMessageToString(objectToDelete);
            string file = GuideUtils.GetQueuedFilePath();
            if (File.Exists(file))
            {
                var existingLines = File.ReadAllLines(file);
                var existingActionsList = new List<string>();
                foreach (var existingLine in existingLines)
                {
                    if (!existingLine.Contains(keyFromSerializedObject))
                    {
                        existingActionsList.Add(existingLine);
                    }
                }
                File.WriteAllLines(file, existingActionsList.ToArray());
            }
        }

        /// <summary>
        /// Expects one ParseMessage per line, decoded by ParseMessages; the result is empty when
        /// the file is missing.
        /// </summary>
        public static ParseMessage[] ReadObjectsFromFile()
        {
            var file = GuideUtils.GetQueuedFilePath();
            var actionsList = new List<ParseMessage>();
            if (File.Exists(file))
            {
                string[] existingLines = File.ReadAllLines(file);
                if (existingLines != null && existingLines.Length > 0)
                {
                    foreach (string actionString in existingLines)
                    {
                        actionsList.Add(ParseMessages.ParseMessageFromString(actionString));
                    }
                }
            }
            return actionsList.ToArray();
        }
    }
}
