/*
 * Runs the backend program and drives it the way users do, through its console commands and
 * through chat clients. ProgramTests start and end a program of their own. ChatTests share one
 * program through a class fixture, and each test waits until no user is online before it starts.
 * Replies to a client are text, mostly ending in a comma and the time they were answered, which
 * Answered checks and strips. Messages are matched in MsgLog by unique content, since the whole
 * collection shares the database.
 */
using System;
using System.IO;
using System.Linq;
using Class;
using Xunit;

namespace Backend.Tests
{
    [Collection("Backend")]
    public class ProgramTests
    {
        [Fact]
        public void StartsTakesAClientListsItAndExits()
        {
            using (BackendProgram program = new BackendProgram())
            using (ChatClient client = new ChatClient())
            {
                client.Register("6543210");

                // listclient is typed until its answer shows one user and one client, so the
                // registration has arrived before the list is checked.
                string listed = program.TypeUntil("listclient", "在线用户:1,在线客户端:1");
                Assert.Contains("用户Id:6543210", listed);
                // Exit reports whether the program ended after the exit command.
                Assert.True(program.Exit(), "the program did not end on exit");
            }
        }

        [Fact]
        public void EndsWithoutAnErrorWhenItsConsoleInputEnds()
        {
            using (BackendProgram program = new BackendProgram())
            {
                // Closing the program's input should end it with exit code 0.
                Assert.Equal(0, program.CloseConsole());
            }
        }
    }

    // The jobs of one running program, through ClientWebSocket clients and its console; users from the sample data.
    [Collection("Backend")]
    public class ChatTests : IClassFixture<BackendProgram>
    {
        private const string Sender = "6543210", Receiver = "0123456";
        private readonly BackendProgram program;

        public ChatTests(BackendProgram program)
        {
            this.program = program;
            // xUnit makes a new instance for each test, so before every test this waits until the
            // clients of earlier tests have gone.
            program.TypeUntil("listclient", "在线用户:0,在线客户端:0");
        }

        /// <summary>
        /// Registers a client and waits until listclient names it, so a message sent next is not
        /// handled before the user is online.
        /// </summary>
        private ChatClient Online(string usersId)
        {
            ChatClient client = new ChatClient();
            client.Register(usersId);
            program.TypeUntil("listclient", "用户Id:" + usersId);
            return client;
        }

        private static string SendMsg(ChatClient client, string receiveId, string msg)
        {
            // The ids and text go into the JSON as they are, so they must hold no quotes or
            // backslashes. The value returned is the sender's own reply.
            client.Send("{\"MsgType\":\"sendMsg\",\"usersId\":\"" + Sender + "\",\"receiveId\":\"" + receiveId + "\",\"msg\":\"" + msg + "\",\"mtype\":\"text\",\"addtime\":\"2026-01-01 00:00:00\"}");
            return client.NextText();
        }

        // A reply's text, checked to end in the time it was answered.
        private static string Answered(string reply, DateTime sent)
        {
            int comma = reply.LastIndexOf(',');
            // The lower bound drops the fraction of a second from sent, because the reply's time
            // has whole seconds. For example, a message sent at 12:00:00.7 allows a reply stamped
            // 12:00:00.
            Assert.InRange(DateTime.Parse(reply.Substring(comma + 1)), sent.AddTicks(-sent.Ticks % TimeSpan.TicksPerSecond), DateTime.Now);
            return reply.Substring(0, comma);
        }

        [Fact]
        public void EachMessageIsCheckedAgainstTheUsersStatus()
        {
            using (ChatClient suspended = new ChatClient())
            using (ChatClient unknown = new ChatClient())
            {
                System.Threading.Thread.Sleep(1100);
                DateTime sent = DateTime.Now;
                suspended.Register("7654321");
                // Registering the suspended sample user gets a notice and leaves that user out of
                // the online list. A message from an unknown id gets a different notice.
                Assert.Equal("用户被暂停服务【Form:server】", Answered(suspended.NextText(), sent));
                unknown.Send("{\"MsgType\":\"sendMsg\",\"usersId\":\"nobody\",\"receiveId\":\"" + Receiver + "\",\"msg\":\"hi\"}");
                Assert.Equal("用户信息不存在【Form:server】", Answered(unknown.NextText(), sent));
                Assert.DoesNotContain("用户Id:7654321", program.TypeUntil("listclient", "在线用户:"));
            }
        }

        [Fact]
        public void SendMsgReachesTheReceiverAndIsLogged()
        {
            // A new GUID in the text lets the log lookup find only this test's rows.
            string msg = "hi " + Guid.NewGuid().ToString("N");
            using (ChatClient sender = Online(Sender))
            using (ChatClient receiver = Online(Receiver))
            {
                DateTime sent = DateTime.Now;

                Assert.Equal(msg + "【Form:me】接收人已读", Answered(SendMsg(sender, Receiver, msg), sent));
                Assert.Equal(msg + "【Form:" + Sender + "】", Answered(receiver.NextText(), sent));
                Class_MsgLog logged = new ORM_MsgLog().Select(" and content='" + msg + "'", "", null, 0, 0).Single();
                // The log row records both ids, the type, received as 1 and the client's address.
                Assert.Equal(new[] { Sender, Receiver, "text", "1", "127.0.0.1" }, new[] { logged.posterId, logged.receiveId, logged.mtype, logged.received, logged.createIPaddress });
                // Stored times have whole seconds, hence the one-second margin.
                Assert.InRange(DateTime.Parse(logged.createTime), sent.AddSeconds(-1), DateTime.Now);

                receiver.Close();
                // Waiting until the counts fall to the sender alone makes sure the receiver's
                // close has been handled before the next send.
                Assert.DoesNotContain("用户Id:" + Receiver, program.TypeUntil("listclient", "在线用户:1,在线客户端:1"));
                Assert.Equal(msg + "【Form:me】接收人未读", Answered(SendMsg(sender, Receiver, msg), sent));
                // The newest row for the text, first when ordered by Id descending, is the unread
                // one with received 0.
                Assert.Equal("0", new ORM_MsgLog().Select(" and content='" + msg + "'", " order by Id desc", null, 0, 0)[0].received);

                // A message to an unknown receiver is answered with a notice and never logged.
                Assert.Equal("lost【接收人信息不存在】1", Answered(SendMsg(sender, "nobody", "lost"), sent));
                Assert.Empty(new ORM_MsgLog().Select(" and receiveId='nobody'", "", null, 0, 0));
            }
        }

        [Fact]
        public void AFileIsSavedAndReachesTheReceiver()
        {
            byte[] file = new byte[200000];
            // A fixed seed gives the same 200000 bytes on every run.
            new Random(1).NextBytes(file);
            using (ChatClient sender = Online(Sender))
            using (ChatClient receiver = Online(Receiver))
            {
                DateTime sent = DateTime.Now;
                // The file name has two dots. The saved name keeps only the part after the last
                // dot, as the .png check below shows.
                sender.Send("{\"MsgType\":\"sendFile\",\"usersId\":\"" + Sender + "\",\"receiveId\":\"" + Receiver + "\",\"filename\":\"photo.a.png\"}");
                // Another connection's message and a console send come between the sendFile and its file.
                receiver.Send("{\"MsgType\":\"sendMsg\",\"usersId\":\"" + Receiver + "\",\"receiveId\":\"" + Sender + "\",\"msg\":\"wait\"}");
                Assert.Equal("wait【Form:" + Receiver + "】", Answered(sender.NextText(), sent));
                Assert.Equal("wait【Form:me】接收人已读", Answered(receiver.NextText(), sent));
                program.Type("send " + Sender + " meanwhile");
                // A console send's reply carries no time, so it is compared whole.
                Assert.Equal("meanwhile【Form:server】", sender.NextText());
                sender.Send(file);

                Assert.Equal("文件发送完毕", Answered(sender.NextText(), sent));
                Assert.Equal(file, receiver.Next());
                // The file lands under upload/files, then the sender's id, then the date it was
                // sent. Its name is 17 digits.
                string saved = Assert.Single(Directory.GetFiles(Path.Combine(program.Folder, "upload", "files", Sender, sent.ToString("yyyyMMdd"))));
                Assert.Matches(@"^\d{17}\.png$", Path.GetFileName(saved));
                Assert.Equal(file, File.ReadAllBytes(saved));
            }
        }

        [Fact]
        public void ConsoleSendAndSendAllReachTheClients()
        {
            using (ChatClient sender = Online(Sender))
            using (ChatClient receiver = Online(Receiver))
            {

                program.Type("send " + Receiver + " hello there");
                Assert.Equal("hello there【Form:server】", receiver.NextText());
                // A console send to one user reaches no one else, while sendall reaches both
                // clients with its bare text.
                Assert.True(sender.NothingMore());
                program.Type("sendall to everyone");
                Assert.Equal("to everyone", receiver.NextText());
                Assert.Equal("to everyone", sender.NextText());
            }
        }
    }
}
