/*
 * Runs a WebSocket chat server and then reads operator commands from the console until "exit" or
 * the end of input. The listening port comes from Config.ini. Each connection's callbacks share
 * closure variables, so the sender, receiver and filename from the last text message stay in
 * effect for later messages and for any binary frame that follows. Text messages are checked
 * against the user table through getUserStatus. They then either register the connection under a
 * user id in usersDic, or relay a chat line to every connection of the receiver and log it through
 * ORM_MsgLog. Binary frames are saved under upload/files and forwarded the same way, and the
 * socket callbacks and the console loop both use usersDic and the connection list under dicLock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Fleck;
using System.IO;
using Newtonsoft.Json.Linq;

namespace ConsoleApplication1
{
    class Program
    {
        /// <summary>
        /// Captured once at startup; OnBinary prefixes it to the upload directory to form the
        /// absolute save path.
        /// </summary>
        public static string BasePath = Directory.GetCurrentDirectory();
        /// <summary>
        /// Reassigned to a fresh one-entry dictionary on every Register, and that dictionary
        /// becomes the inner map of a user seen for the first time.
        /// </summary>
        public static Dictionary<string, IWebSocketConnection> socketDic;
        /// <summary>
        /// Maps a user id to that user's live connections, keyed by connection id; one user can be
        /// online from several clients at once, and OnClose drops a user whose last connection
        /// closed.
        /// </summary>
        public static Dictionary<string, Dictionary<string, IWebSocketConnection>> usersDic;
        public static Functions.Functions Functions;
        public static object dicLock = new object();                                                  //用户字典与客户端集合的锁
        static void Main(string[] args)
        {
            Functions = new Functions.Functions();
            // Config.ini in the current directory supplies the port under [Server] port;
            // IniReadValue returns an empty string when the key is missing.
            Helper.IniFile ini = new Helper.IniFile(System.Environment.CurrentDirectory + "\\Config.ini");
            String WSPort = ini.IniReadValue("Server", "port");
            socketDic = new Dictionary<string, IWebSocketConnection>();                               //定义单链接字典
            usersDic = new Dictionary<string, Dictionary<string, IWebSocketConnection>>();            //定义多链接字典
            FleckLog.Level = LogLevel.Debug;                                                          //设置链接信息级别
            // Holds every open connection, registered or not; only the sendall command reads it,
            // while usersDic holds registered connections.
            List<IWebSocketConnection> allSockets = new List<IWebSocketConnection>();                 //定义链接的客户端
            var server = new WebSocketServer("ws://0.0.0.0:" + WSPort);                               //定义链接的实现类
            // Fleck calls this once per accepted connection; the locals declared here belong to
            // that connection alone and are shared by its OnOpen, OnClose, OnMessage and OnBinary
            // handlers.
            server.Start(socket =>
            {
                // Status from the last text message's user lookup; OnBinary accepts a file only
                // while it is "1", so a binary frame before any valid text message is ignored.
                string userStatus = "";
                string clientKey = "";

                //聊天日志数据
                string OriginFilename = "";
                // These are not reset between messages: a key absent from a message leaves the
                // value from this connection's previous message in place.
                string MsgType = "";
                string usersId = "";
                string receiveId = "";
                string msg = "";
                string addtime = "";
                string mtype = "";

                string TimeNow=DateTime.Now.ToString();
                socket.OnOpen = () =>                                                               //绑定上线事件
                {
                    Console.WriteLine("Open!");                                                       //显示上线信息
                    lock (dicLock)
                    {
                        allSockets.Add(socket);                                                           //将客户端添加至客户端集合
                    }
                };
                socket.OnClose = () =>                                                              //绑定下线事件
                {
                    Console.WriteLine("Close!");                                                      //显示下线信息
                    lock (dicLock)
                    {
                        // removeSocketDic edits the inner dictionaries in place and returns a new
                        // outer map without users who have no connections left, so the result is
                        // assigned back to usersDic while the lock is still held.
                        usersDic = removeSocketDic(socket.ConnectionInfo.Id.ToString(), usersDic);        //将切断的链接在客户字典中清除
                        allSockets.Remove(socket);                                                        //将客户端清除
                    }
                };
                socket.OnMessage = message =>                                                       //绑定收到信息事件
                {
                    TimeNow = DateTime.Now.ToString();

                    string sendMsg = "";
                    Console.WriteLine("=============================================clientMsg");
                    Console.WriteLine("message:" + message);
                    string clientIpAddress = socket.ConnectionInfo.ClientIpAddress.ToString();                             //获取客户端的IP

                    // The message must be a JSON object, since JObject.Parse throws on anything
                    // else; keys other than the seven matched below are ignored, and matching is
                    // case-sensitive.
                    JObject json = JObject.Parse(message);
                    foreach (KeyValuePair<string, JToken> p in json)
                    {
                        if (p.Key == "MsgType")
                        {
                            MsgType = p.Value.ToString();
                            Console.WriteLine("MsgType:" + MsgType);
                        }
                        if (p.Key == "usersId")
                        {
                            usersId = p.Value.ToString();
                            Console.WriteLine("usersId:" + usersId);
                        }
                        if (p.Key == "receiveId")
                        {
                            receiveId = p.Value.ToString();
                            Console.WriteLine("receiveId:" + receiveId);
                        }
                        if (p.Key == "msg")
                        {
                            msg = p.Value.ToString();
                            Console.WriteLine("msg:" + msg);
                        }
                        if (p.Key == "addtime")
                        {
                            addtime = p.Value.ToString();
                            Console.WriteLine("addtime:" + addtime);
                        }
                        if (p.Key == "mtype")
                        {
                            mtype = p.Value.ToString();
                            Console.WriteLine("mtype:" + mtype);
                        }
                        if (p.Key == "filename")
                        {
                            OriginFilename = p.Value.ToString();
                            Console.WriteLine("OriginFilename:" + OriginFilename);
                        }
                    }

                    // Fleck's connection Id is the key of this connection inside a user's inner
                    // dictionary.
                    clientKey = socket.ConnectionInfo.Id.ToString();                                                //获取链接ID
                    // The sender is looked up on every message, not only on Register, so a user
                    // whose status becomes "0" is refused from the next message on.
                    userStatus = getUserStatus(usersId);
                    Console.WriteLine("userStatus:" + userStatus);

                    // Only status "1" is served. An unknown user gets the not-found text and
                    // status "0" the suspended text; any other status leaves ErrorCN empty, so the
                    // reply holds just the server tag and time. The reply goes to this connection
                    // alone.
                    if (userStatus != "1")
                    {
                        string ErrorCN = "";
                        switch (userStatus)
                        {
                            case "":
                                ErrorCN = "用户信息不存在";
                                break;
                            case "0":
                                ErrorCN = "用户被暂停服务";
                                break;
                        }

                        Console.WriteLine("ErrorCN:" + ErrorCN);
                        sendMsg = ErrorCN + "【Form:server】," + TimeNow;
                        send(sendMsg, socket);
                    }
                    else
                    {
                        switch (MsgType)
                        {

                            // Registration makes a connection reachable by user id; until it
                            // happens, messages can still be sent, but echoes and relays to this
                            // user are skipped because usersDic has no entry.
                            case "Register":                                                                    //注册(无需发送信息)
                                lock (dicLock)
                                {
                                    socketDic = new Dictionary<string, IWebSocketConnection>();                       //定义socket的集合字典
                                    socketDic.Add(clientKey, socket);                                               //添加socket到socketDic中
                                    if (!usersDic.ContainsKey(usersId))                             //如果usersId不存在
                                    {
                                        usersDic.Add(usersId, socketDic);                           //添加该记录
                                    }
                                    else
                                    {
                                        // An existing user's inner map is copied, extended and put
                                        // back rather than changed in place, and a repeat Register
                                        // from the same connection leaves it unchanged. Example:
                                        // user 7 online as c1, then registering c2, gives {c1,
                                        // c2}.
                                        Dictionary<string, IWebSocketConnection> UserDic = new Dictionary<string, IWebSocketConnection>(usersDic[usersId]);
                                        if (!UserDic.ContainsKey(clientKey))
                                        {
                                            UserDic.Add(clientKey, socket);
                                        }
                                        usersDic[usersId] = UserDic;
                                    }
                                }
                                break;

                            case "sendMsg":                                                                     //发送信息

                                // An empty receiveId ends the case with no reply, log row or
                                // relay.
                                if (receiveId != "")                                                            //如果收信人的usersId不为空
                                {
                                    string sendToMsg = "";
                                    // The receiver must exist in the user table but need not have
                                    // status 1; only an empty status, meaning no row, counts as
                                    // missing.
                                    string ReceiveStatus = getUserStatus(receiveId);

                                    if (ReceiveStatus != "")
                                    {
                                        string ReadStatus = "0";
                                        lock (dicLock)
                                        {
                                            // Online means present in usersDic. The text then goes
                                            // to all of the receiver's connections and the
                                            // sender's echo says read; otherwise the echo says
                                            // unread and Received is logged as "0".
                                            if (usersDic.ContainsKey(receiveId))                            //如果收信信息存在
                                            {
                                                ReadStatus = "1";
                                                sendMsg = msg + "【Form:" + usersId + "】," + TimeNow;
                                                send(sendMsg, usersDic[receiveId]);

                                                sendToMsg = msg + "【Form:me】接收人已读," + TimeNow;
                                            }
                                            else
                                            {
                                                sendToMsg = msg + "【Form:me】接收人未读," + TimeNow;
                                            }
                                        }

                                        // The log row is written only for an existing receiver,
                                        // and outside the lock, so the database call does not run
                                        // while dicLock is held; the insert's result is not
                                        // checked.
                                        List<Helper.Parameters> MsgLogParameters = new List<Helper.Parameters>();         //写入聊天日志
                                        MsgLogParameters.Add(new Helper.Parameters("content", msg, "write"));
                                        MsgLogParameters.Add(new Helper.Parameters("posterId", usersId, "write"));
                                        MsgLogParameters.Add(new Helper.Parameters("receiveId", receiveId, "write"));
                                        MsgLogParameters.Add(new Helper.Parameters("mtype", mtype, "write"));
                                        MsgLogParameters.Add(new Helper.Parameters("Received", ReadStatus, "write"));
                                        MsgLogParameters.Add(new Helper.Parameters("CreateTime", TimeNow, "write"));
                                        MsgLogParameters.Add(new Helper.Parameters("CreateIPaddress", clientIpAddress, "write"));
                                        new Class.ORM_MsgLog().Operate("insert", "", "", MsgLogParameters);
                                    }
                                    else
                                    {
                                        sendToMsg = msg + "【接收人信息不存在】1," + TimeNow;
                                    }

                                    // The echo goes to every connection of the sender, not just
                                    // this one, and only if the sender has registered.
                                    lock (dicLock)
                                    {
                                        if (usersDic.ContainsKey(usersId))                                    //发送反馈给自己的客户端
                                        {
                                            send(sendToMsg, usersDic[usersId]);
                                        }
                                    }

                                }
                                break;
                            // A text message of this type still sets filename, usersId and
                            // receiveId above, which is how OnBinary learns where the next file
                            // goes.
                            case "sendFile":                                                                    //发送文件
                                break;
                            default:
                                break;
                        }
                    }
                };
                // Every binary frame is treated as one whole file described by the most recent
                // text message on this connection.
                socket.OnBinary = file =>                                                                       //发送文件
                {
                    TimeNow = DateTime.Now.ToString();
                    if (userStatus == "1")
                    {
                        // The extension is the text after the last dot, e.g. "report.final.pdf"
                        // gives "pdf"; a name without a dot is used whole as the extension.
                        string filetype = OriginFilename.Split('.')[OriginFilename.Split('.').Length - 1];             //获取文件名后缀

                        // One folder per sender id and per day in yyyyMMdd form; the path starts
                        // with a slash and is appended to BasePath below.
                        string dir = "/upload/files/" + usersId + "/" + DateTime.Now.ToString("yyyyMMdd") + "/";
                        Functions.CreateDir(dir);                                                                        //如果文件夹不存在就创建

                        // The stored name comes from Functions.GetTimeStamp and
                        // GenerateRandomNumber plus the original extension, so the client's file
                        // name itself is not used on disk.
                        string filename = Functions.GetTimeStamp() + Functions.GenerateRandomNumber(4, true, false, false) + "." + filetype;
                        string savePath = Program.BasePath + dir + filename;

                        // FileMode.Create overwrites any existing file with the same name.
                        FileStream saveStream = new FileStream(savePath, System.IO.FileMode.Create);                     //在指定目录创建一个文件
                        saveStream.Write(file, 0, file.Length);                                                          //将文件写入到创建的文件当中
                        saveStream.Close();                                                                              //关闭流

                        Console.WriteLine("发送人:" + usersId);
                        lock (dicLock)
                        {
                            // The file is saved even when the sender has not registered, but then
                            // no confirmation or forwarding happens.
                            if (usersDic.ContainsKey(usersId))
                            {
                                string Msg = "文件发送完毕," + TimeNow;
                                send(Msg, usersDic[usersId]);

                                // The receiver gets the raw bytes on all of its connections; an
                                // offline receiver gets nothing, and no log row is written for
                                // files.
                                if (usersDic.ContainsKey(receiveId))
                                {
                                    // The bytes forwarded are read back from the saved file rather
                                    // than taken from the received array.
                                    FileStream readStream = System.IO.File.Open(savePath, System.IO.FileMode.Open);
                                    byte[] byteArray = new byte[readStream.Length];      //byteArray是一个byte[]数组变量，用于存放：将文件变为字节流存放在数组中
                                    readStream.Read(byteArray, 0, byteArray.Length);    //使用流传输的方式将创建的文件写入数组 ，0代表从文件的开头开始写入数据，byteArray.Length 代表将整个长度的文件写入数组
                                    readStream.Close();
                                    send(byteArray, usersDic[receiveId]);
                                }
                            }
                        }
                    }
                };
            });
            // The console loop runs on the main thread after the server starts and keeps the
            // process alive; it ends on "exit" or when ReadLine returns null at the end of input.
            string cmdInput = Console.ReadLine();
            int userNum = 0;
            int linkNum = 0;
            while (cmdInput != null && cmdInput != "exit")
            {

                // Order is the first space-separated word and assistOrder is the rest. Each later
                // word is appended with a leading space, because the check compares against a
                // single space and not the empty start, and TrimStart then drops the first one:
                // "send 7 hi there" gives Order "send" and assistOrder "7 hi there".
                string[] strAll = cmdInput.Split(' ');
                string Order = cmdInput.Split(' ')[0];
                string assistOrder = "";
                if (strAll.Length > 1)
                {
                    int i = 1;
                    while (i < strAll.Length)
                    {
                        assistOrder += assistOrder == " " ? strAll[i] : " " + strAll[i];
                        i++;
                    }
                }
                assistOrder = assistOrder.TrimStart();

                Console.WriteLine("=============================================cmdMsg");
                switch (Order)
                {

                    case "clear":

                        Console.Clear();

                        break;
                    case "listclient":

                        // The counters are reset per command; a user with three clients adds one
                        // to userNum and three to linkNum.
                        userNum = 0;
                        linkNum = 0;
                        lock (dicLock)
                        {
                            foreach (KeyValuePair<string, Dictionary<string, IWebSocketConnection>> usersdic in usersDic)
                            {
                                Console.WriteLine("用户Id:" + usersdic.Key);
                                userNum++;
                                foreach (KeyValuePair<string, IWebSocketConnection> socketdic in usersdic.Value)
                                {
                                    linkNum++;
                                    Console.WriteLine("链接Id:" + socketdic.Key + ",客户端Id:" + socketdic.Value.ConnectionInfo.ClientIpAddress + ",端口:" + socketdic.Value.ConnectionInfo.ClientPort);
                                }
                            }
                        }
                        Console.WriteLine("在线用户:" + userNum + ",在线客户端:" + linkNum);

                        break;

                    case "sendall":

                        lock (dicLock)
                        {
                            // sendall reaches every open connection in allSockets, registered or
                            // not, with the text as typed and no server tag; ToList iterates over
                            // a copy of the list.
                            foreach (var socketitem in allSockets.ToList())   //外迭代父
                            {
                                socketitem.Send(assistOrder);
                            }
                        }

                        break;
                    case "send":

                        // send needs a user id and at least one word of text, so "send 7" alone
                        // does nothing; the words after the id are rejoined with single spaces and
                        // tagged as coming from the server.
                        if (assistOrder.Split(' ').Length > 1)
                        {
                            string receiveId = assistOrder.Split(' ')[0];
                            string sendMessage = "";
                            int j = 1;
                            while (j < assistOrder.Split(' ').Length)
                            {
                                sendMessage += sendMessage == "" ? assistOrder.Split(' ')[j] : " " + assistOrder.Split(' ')[j];
                                j++;
                            }
                            lock (dicLock)
                            {
                                // Prints True or False for whether the receiver is online before
                                // sending.
                                Console.WriteLine("接收端:" + usersDic.ContainsKey(receiveId));
                                if (usersDic.ContainsKey(receiveId))
                                {
                                    foreach (var socketitem in usersDic[receiveId])   //外迭代父
                                    {

                                        socketitem.Value.Send(sendMessage + "【Form:server】");
                                    }
                                }
                            }
                        }

                        break;
                    default:

                        break;
                }
                cmdInput = Console.ReadLine();
            }
        }

        /// <summary>
        /// 将客户端移除客户端集合
        /// </summary>
        /// <param name="socketId"></param>
        /// <param name="userDic"></param>
        private static Dictionary<string, Dictionary<string, IWebSocketConnection>> removeSocketDic(string socketId, Dictionary<string, Dictionary<string, IWebSocketConnection>> userDic)
        {
            // Example: users A {c1} and B {c2, c3}. Closing c1 returns {B}, while closing c2
            // returns {A, B} with B reduced to {c3}. The inner dictionaries are shared between the
            // old and the new outer map, so removals from them take effect at once.
            Dictionary<string, Dictionary<string, IWebSocketConnection>> removeDic = new Dictionary<string, Dictionary<string, IWebSocketConnection>>();

            foreach (KeyValuePair<string, Dictionary<string, IWebSocketConnection>> usersdic in userDic)
            {
                if (usersdic.Value.ContainsKey(socketId))
                {
                    usersdic.Value.Remove(socketId);
                }
                if (usersdic.Value.Count > 0)
                {
                    removeDic.Add(usersdic.Key, usersdic.Value);
                }
            }
            return removeDic;
        }

        /// <summary>
        /// Sends the same text to every connection of one user; an empty map sends nothing.
        /// </summary>
        private static void send(string msg, Dictionary<string, IWebSocketConnection> receiveSocketDic)
        {
            foreach (KeyValuePair<string, IWebSocketConnection> linkSocket in receiveSocketDic)
            {
                linkSocket.Value.Send(msg);
            }
        }
        /// <summary>
        /// Binary counterpart used to forward a saved file to each of the receiver's connections.
        /// </summary>
        private static void send(byte[] file, Dictionary<string, IWebSocketConnection> receiveSocketDic)
        {
            foreach (KeyValuePair<string, IWebSocketConnection> linkSocket in receiveSocketDic)
            {
                linkSocket.Value.Send(file);
            }
        }
        private static void send(string msg, IWebSocketConnection clientSocket)
        {

            clientSocket.Send(msg);

        }
        /// <summary>
        /// Returns the status of the first user row whose uid equals userId, or "" when no row
        /// exists; callers treat "" as an unknown user and "1" as active.
        /// </summary>
        private static String getUserStatus(String userId)
        {
            string userStatus = "";
            List<Helper.Parameters> Parameters = new List<Helper.Parameters>();
            Parameters.Add(new Helper.Parameters("uid", userId, "where"));
            List<Class.Class_UserInfo> userInfo = new Class.ORM_UserInfo().Select("", "", Parameters, 0, 0);
            if (userInfo.Count > 0)
            {
                userStatus = userInfo[0].status;
            }
            return userStatus;
        }
    }
}
