/*
 * Runs a TCP account server backed by a SQLite file. Clients are served one at a time: each sends
 * a single UTF-16 message of the form "login?secret?state", and the state letter picks login,
 * registration, score sync or score lookup. Every handler uses the static connection that Main
 * opens before the accept loop starts. Each handler writes one UTF-16 text reply, and then Main
 * shuts down and closes the socket. Handlers catch their own exceptions so the loop keeps running,
 * while any other exception ends the server.
 */
using System;
using System.Data.SQLite;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace ShipwarsDataBaseServer
{
    class Program
    {
        /// <summary>
        /// TCP port the server listens on, combined with the address chosen in Main.
        /// </summary>
        private static int    port = 8005;
        /// <summary>
        /// Single connection that every handler reuses; it is only usable after Main has opened it.
        /// </summary>
        private static SQLiteConnection DataBase;

        static void Main(string[] args)
        {
            // The first command-line argument, if given, must be an IPv4 address that
            // IPAddress.Parse accepts, otherwise a fixed address is used; a bad argument throws
            // here, before the try block.
            IPEndPoint ipPoint = new IPEndPoint(IPAddress.Parse(args.Length > 0 ? args[0] : "203.0.113.70"), port);

            Socket listenSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            DataBase = new SQLiteConnection("Data Source=database.db; Version=3;");

            try
            {
                listenSocket.Bind(ipPoint);
                // Up to 10 pending connections can queue while the loop is busy with the current
                // client.
                listenSocket.Listen(10);

                Console.WriteLine("Сервер запущен. Ожидание подключений...");

                // The table must exist before the first request, so it is created once here, ahead
                // of the accept loop.
                DataBase.Open();
                new SQLiteCommand("create table if not exists loginPassword(login text, password text, score integer)", DataBase).ExecuteNonQuery();

                while (true)
                {
                    // Blocks until a client connects; requests are handled strictly one after
                    // another on this thread.
                    Socket handler = listenSocket.Accept();                    
                    StringBuilder builder = new StringBuilder();
                    int bytes = 0;
                    byte[] data = new byte[256];

                    // Reads 256-byte chunks until no more bytes are buffered at that moment, so a
                    // message is whatever has arrived by then, decoded as UTF-16 with two bytes
                    // per character.
                    do
                    {
                        bytes = handler.Receive(data);
                        builder.Append(Encoding.Unicode.GetString(data, 0, bytes));
                    }
                    while (handler.Available > 0);

                    string message = builder.ToString();
                    // Example: "user1?pw?r" gives ["user1", "pw", "r"], which routes to SignUp;
                    // any fields after the third are ignored.
                    string[] subs  = message.Split(new string[] {"?"}, StringSplitOptions.RemoveEmptyEntries);
                    // Because empty entries are removed, "user1??l" yields only two fields and is
                    // replaced by three empty strings, so State is empty and matches no case.
                    if (subs.Length < 3)
                        subs = new string[] { "", "", "" };

                    string name = subs[0];
                    string pass = subs[1];
                    string State = subs[2];

                    // For a state that matches no case, nothing is sent back and the connection is
                    // simply closed.
                    switch (State)
                    {
                        case "l":
                            LogIn(ref handler, ref name, ref pass);
                            break;
                        case "r":
                            SignUp(ref handler, ref name, ref pass);
                            break;
                        case "s":
                            SyncScore(ref handler, ref name, ref pass);
                            break;
                        case "m":
                            menuShowScore(ref handler, ref name);
                            break;
                    }

                    // Runs after every request, including unknown states, so each connection
                    // carries exactly one exchange.
                    handler.Shutdown(SocketShutdown.Both);
                    handler.Close();
                }
            }
            catch (Exception ex)
            {
                // Reached only for errors outside the handlers, such as bind or receive failures;
                // the message is printed and Main returns, stopping the server.
                Console.WriteLine(ex.Message);
            }
        }

        /// <summary>
        /// Replies "sucsessLog" if a row matches both login and password, otherwise "failedLog";
        /// nothing in the table is changed.
        /// </summary>
        private static void LogIn(ref Socket handler, ref string login, ref string password)
        {
            try
            {
                Console.WriteLine(DateTime.Now.ToShortTimeString() + ": обработка запроса авторизации для " + login);

                SQLiteCommand command = DataBase.CreateCommand();

                command.CommandText = "select * from loginPassword where login = @Login and password = @Pass";
                command.Parameters.Add("@Login", System.Data.DbType.String).Value = login;
                command.Parameters.Add("@Pass", System.Data.DbType.String).Value = password;

                var request = command.ExecuteReader();
                // HasRows is true when at least one row matches both parameters, so duplicate
                // accounts with the same pair still count as a success.
                if (request.HasRows)
                {
                    Console.WriteLine(DateTime.Now.ToShortTimeString() + ": авторизация пользователя " + login + " прошла успешно");

                    string mess = "sucsessLog";
                    byte[] data1 = new byte[256];

                    data1 = Encoding.Unicode.GetBytes(mess);
                    handler.Send(data1);
                }
                else
                {
                    Console.WriteLine(DateTime.Now.ToShortTimeString() + ": не удалось авторизовать пользователя " + login);

                    string mess = "failedLog";
                    byte[] data1 = new byte[256];

                    data1 = Encoding.Unicode.GetBytes(mess);
                    handler.Send(data1);
                }
                // Closes the reader so the shared connection is free for the next request's
                // command.
                request.Close();
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
        }

        /// <summary>
        /// Inserts a new row with score 0 only when the login is not yet present; replies
        /// "failedReg" or "sucsessReg".
        /// </summary>
        private static void SignUp(ref Socket handler, ref string login, ref string password)
        {
            try
            {
                bool canReg = false;

                Console.WriteLine(DateTime.Now.ToShortTimeString() + ": обработка запроса регистрации для " + login);

                SQLiteCommand command = DataBase.CreateCommand();

                command.CommandText = "select * from loginPassword where login = @Login";
                command.Parameters.Add("@Login", System.Data.DbType.String).Value = login;

                var request = command.ExecuteReader();
                // An existing login, whatever its password, blocks registration.
                if (request.HasRows)
                {
                    Console.WriteLine(DateTime.Now.ToShortTimeString() + ": не удалесь зарегистрировать пользователя " + login);

                    string mess = "failedReg";
                    byte[] data1 = new byte[256];
                    data1  = Encoding.Unicode.GetBytes(mess);
                    handler.Send(data1);

                    canReg = false;
                }
                else
                    canReg = true;

                // The reader is closed before the same command object is reused for the insert.
                request.Close();

                if (canReg)
                {
                    // New accounts always start with a score of 0, which SyncScore later adds to.
                    command.CommandText = "insert into loginPassword(login, password, score) values(@Login, @Pass, @score)";
                    command.Parameters.Add("@Login", System.Data.DbType.String).Value = login;
                    command.Parameters.Add("@Pass", System.Data.DbType.String).Value = password;
                    command.Parameters.Add("@score", System.Data.DbType.Int32).Value = 0;
                    command.ExecuteNonQuery();

                    Console.WriteLine(DateTime.Now.ToShortTimeString() + ": регистрация пользователя " + login + " прошла успешно");

                    string mess = "sucsessReg";
                    byte[] data1 = new byte[256];
                    data1 = Encoding.Unicode.GetBytes(mess);
                    handler.Send(data1);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
        }

        /// <summary>
        /// Here the second message field is not a password but the amount to add to the stored
        /// score of an existing login.
        /// </summary>
        private static void SyncScore(ref Socket handler, ref string login, ref string score)
        {
            try
            {
                bool canSync = false;

                Console.WriteLine(DateTime.Now.ToShortTimeString() + ": синхронизация данных для " + login);

                SQLiteCommand command = DataBase.CreateCommand();

                command.CommandText = "select * from loginPassword where login = @Login";
                command.Parameters.Add("@Login", System.Data.DbType.String).Value = login;

                var request = command.ExecuteReader();
                // Unknown logins get "failedSync" and the update below is skipped.
                if (!request.HasRows)
                {
                    Console.WriteLine(DateTime.Now.ToShortTimeString() + ": не удалесь синхронизировать данные пользователя " + login);
                    string mess = "failedSync";

                    byte[] data1 = new byte[256];
                    data1    = Encoding.Unicode.GetBytes(mess);
                    handler.Send(data1);

                    canSync  = false;
                }
                else
                    canSync = true;

                request.Close();

                if (canSync)
                {
                    // Adds rather than overwrites: a stored score of 10 with the message
                    // "user1?5?s" becomes 15.
                    command.CommandText = "update loginPassword SET score = score + @score where login = @Login";
                    command.Parameters.Add("@Login", System.Data.DbType.String).Value = login;
                    command.Parameters.Add("@score", System.Data.DbType.Int32).Value  = score;
                    command.ExecuteNonQuery();

                    Console.WriteLine(DateTime.Now.ToShortTimeString() + ": синхронизация данных пользователя " + login + " прошла успешно");

                    string mess = "sucsessSync";
                    byte[] data1 = new byte[256];
                    data1 = Encoding.Unicode.GetBytes(mess);
                    handler.Send(data1);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
        }

        /// <summary>
        /// Sends the stored score as plain text, or "failedShow" when the login is unknown; the
        /// client tells the two apart only by the reply text.
        /// </summary>
        private static void menuShowScore(ref Socket handler, ref string login)
        {
            try
            {
                Console.WriteLine(DateTime.Now.ToShortTimeString() + ": обработка запроса вывода очков для " + login);

                SQLiteCommand command = DataBase.CreateCommand();
                
                command.CommandText = "select score from loginPassword where login = @Login";
                command.Parameters.Add("@Login", System.Data.DbType.String).Value = login;

                SQLiteDataReader request = command.ExecuteReader();
                if (request.HasRows)
                {
                    Console.WriteLine(DateTime.Now.ToShortTimeString() + ": передача очков пользователя "  + login + " прошла успешно");

                    // Only the first matching row is read, so if duplicate logins exist, only one
                    // of their scores is returned.
                    request.Read();
                    // A score of 15 is sent as the UTF-16 text "15", not as binary.
                    string mess = Convert.ToString(request["score"]);

                    byte[] data1 = new byte[256];
                    data1 = Encoding.Unicode.GetBytes(mess);
                    handler.Send(data1);
                }
                else
                {
                    Console.WriteLine(DateTime.Now.ToShortTimeString() + ": не удалось показать очки пользователя " + login);

                    string mess = "failedShow";
                    byte[] data1 = new byte[256];

                    data1 = Encoding.Unicode.GetBytes(mess);
                    handler.Send(data1);
                }
                request.Close();
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
        }
    }
}
