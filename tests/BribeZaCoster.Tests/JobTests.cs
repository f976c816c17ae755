/*
 * End-to-end tests of the coster plug-in. Most facts start a Station on a loopback port and a
 * Terminal configured to reach it, type host commands, and assert on the terminal's screen lines,
 * the frames the station recorded, the trace and the action log. A typical flow signs a user in to
 * bind them to charger 2, bills an order, lets the station report a coster taken from that
 * charger, and follows the frames exchanged after that. Failure paths remove message types from
 * Station.Confirm so the station stays silent. The two-terminal facts run a second Terminal with
 * the Slave settings alongside a master.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Xunit;

namespace BribeZaCoster.Tests
{
    public class JobTests
    {
        /// <summary>
        /// Screen text expected when an order is billed for a user who is not signed in to the
        /// plug-in.
        /// </summary>
        private const string NoManager = "Плагину работы с костерами не задан менеджер";
        /// <summary>
        /// Prompt shown once a bill has been accepted and the plug-in waits for a coster.
        /// </summary>
        private const string TakeCoster = "Снимите костер с зарядочной станции.";

        /// <summary>
        /// Slave settings: charger 3 instead of 2, repeater mode pointing at the master on
        /// loopback, a station port of 1, and coster_answer_waiting raised from 300 to 3000 by
        /// replacing the exact text Config produces.
        /// </summary>
        private static readonly string Slave = Terminal.Config(1, 3, ",\"slave_repeater_mode\":true,\"repeater_ip\":\"127.0.0.1\"").Replace("\"coster_answer_waiting\":300", "\"coster_answer_waiting\":3000");

        private static void Attach(Terminal terminal, Station station, int order = 12)
        {
            terminal.SignIn("Иван");
            // Waiting for the MSG 70 frame ensures the plug-in has finished its exchange with the
            // station before the bill, as Job07 traces.
            station.Wait("\"MSG\":70");
            terminal.Send($"order {order} Bill Иван");
            terminal.Wait(TakeCoster);
            // The frame comes from coster address 7 on charger 2, which matches the charger_number
            // Config gives the terminal by default. The facts using Attach then expect the hang-up
            // and activation entries.
            station.Send("{\"MSG\":32,\"SRC_AD\":7,\"CHR_N\":2,\"R_GRP\":0}");
        }

        [Fact]
        public void Job01_StartAddsMenuButtonsAndStopWritesSettings()
        {
            using (var station = new Station())
            using (var terminal = new Terminal(Terminal.Config(station.Port)))
            {
                terminal.Login("Иван");
                terminal.Send("menu");
                terminal.Wait("1: Костер плагин:   Выход");
                Assert.Contains("  0: Костер плагин:   Вход", terminal.Lines);
                // Disposing inside the using sends quit. The settings file is then expected to be
                // rewritten with charger_number as the string "2", whereas Config wrote the number
                // 2. The second Dispose at the end of the block finds the process exited.
                terminal.Dispose();
                Poll.Until(() => File.ReadAllText(terminal.SettingsFile), s => s.Contains("\"charger_number\":\"2\""), "файл настроек");
            }
        }

        [Fact]
        public void Job02_SignInBindsUserToCharger()
        {
            using (var station = new Station())
            using (var terminal = new Terminal(Terminal.Config(station.Port)))
            {
                terminal.SignIn("Иван");
                // The notice appears after the sign-in answers, and the signin entry must name
                // terminal, station 2 and the user.
                terminal.Wait("ВОПРОС: Уведомление: ВНИМАНИЕ !");
                Assert.Contains("| terminal = Терминал 1 | station = 2 | waiter = Иван", terminal.WaitAction("signin"));
            }
        }

        [Fact]
        public void Job02_SignInOfBoundUserShowsError()
        {
            using (var station = new Station())
            using (var terminal = new Terminal(Terminal.Config(station.Port)))
            {
                terminal.SignIn("Иван");
                terminal.Send("menu 0");
                terminal.Wait("0: Иван [Вошел, зарядка: 2]");
                terminal.Send("0");
                terminal.Wait("ВОПРОС: ОШИБКА!: Для пользователя Иван уже выполнен вход");
                // Declines the error question and sends an empty line to leave the menu. A single
                // signin line in the log shows the repeated attempt logged nothing.
                terminal.Send("n");
                terminal.Send("");
                Assert.Single(terminal.Actions.Split('\n'), l => l.StartsWith("signin"));
            }
        }

        [Fact]
        public void Job03_SignOutUnbindsUser()
        {
            using (var station = new Station())
            using (var terminal = new Terminal(Terminal.Config(station.Port)))
            {
                terminal.SignIn("Иван");
                terminal.Send("menu 1");
                terminal.Wait("0: Иван [Вошел, зарядка: 2]");
                terminal.Send("0");
                terminal.Wait("будет отвязан от зарядного устройства 2");
                terminal.Send("y");
                Assert.Contains("| station = 2 | waiter = Иван", terminal.WaitAction("signout"));
                terminal.Send("order 12 Bill Иван");
                terminal.Wait(NoManager);
            }
        }

        [Fact]
        public void Job03_SignOutWithNobodyBoundListsNobody()
        {
            using (var station = new Station())
            using (var terminal = new Terminal(Terminal.Config(station.Port)))
            {
                terminal.Login("Иван");
                terminal.Send("menu 1");
                // With no one bound, the sign-out menu lists a placeholder item. Choosing it must
                // raise no question, which the later menu round-trip and DoesNotContain confirm.
                terminal.Wait("0: Список вошедших пользователей пуст");
                terminal.Send("0");
                terminal.Send("menu");
                terminal.Wait("1: Костер плагин:   Выход");
                Assert.DoesNotContain(terminal.Lines, l => l.StartsWith("ВОПРОС"));
            }
        }

        [Fact]
        public void Job04_BillAsksForCosterThreeTimesThenGivesUp()
        {
            using (var station = new Station())
            using (var terminal = new Terminal(Terminal.Config(station.Port)))
            {
                terminal.SignIn("Иван");
                terminal.Send("order 12 Bill Иван");
                terminal.Wait(TakeCoster);
                Assert.Contains("| order = 12", terminal.WaitAction("bill"));
                // Timed from the moment the first attempt and its bill entry were seen. The second
                // prompt is expected 4 to 8 s later, and three attempts in all are made before the
                // plug-in gives up.
                var second = DateTime.Now;
                terminal.Wait("(2-я попытка)", seconds: 10);
                Assert.InRange((DateTime.Now - second).TotalSeconds, 4, 8);
                terminal.Wait("(3-я попытка)", seconds: 10);
                terminal.Wait("Заказ 12 не был привязан к костерам после 3-х попыток", seconds: 10);
                terminal.WaitAction("noneactivation");
            }
        }

        [Fact]
        public void Job04_BillFromOtherWaiterOrWithNobodyBoundIsRefused()
        {
            using (var station = new Station())
            using (var terminal = new Terminal(Terminal.Config(station.Port)))
            {
                // Before anyone is signed in, a bill gets NoManager. After another user signs in,
                // the same bill is refused with a different message, and neither case shows the
                // coster prompt or logs a bill.
                terminal.Login("Пётр");
                terminal.Send("order 12 Bill Пётр");
                terminal.Wait(NoManager);
                terminal.SignIn("Иван");
                terminal.Send("order 12 Bill Пётр");
                terminal.Wait("ЗАЙДИТЕ В ПЛАГИН R-Call ПОД СВОИМ ИМЕНЕМ.");
                Assert.DoesNotContain(terminal.Lines, l => l.Contains(TakeCoster));
                Assert.DoesNotContain("bill", terminal.Actions);
            }
        }

        [Fact]
        public void Job05_TakenCosterIsActivatedAndGetsOrderNumber()
        {
            using (var station = new Station())
            using (var terminal = new Terminal(Terminal.Config(station.Port)))
            {
                Attach(terminal, station);
                terminal.Wait("УВЕДОМЛЕНИЕ [R-CALL PLUGIN]: К заказу 12 успешно привязан костер 12");
                // The plug-in must acknowledge the MSG 32 to coster 7 from address 1. The success
                // text and the later MSG 34 both use 12, the order number, not the coster's
                // address 7.
                Assert.Contains("\"REQ\":0,\"MSG\":31,\"R_GRP\":0,\"SRC_CL\":6,\"DST_CL\":5,\"SRC_AD\":1,\"DST_AD\":7,", station.Wait("\"ACK_MSG\":32").First());
                Assert.Contains("\"MSG\":34,\"R_GRP\":0,\"SRC_CL\":6,\"DST_CL\":5,\"SRC_AD\":1,\"DST_AD\":12,", station.Wait("\"MSG\":34").First());
                terminal.WaitAction("attachment | ");
                Assert.Contains("hangup | ", terminal.Actions);
                Assert.Contains("activation | ", terminal.Actions);
                // MSG 33 from the same coster and charger must be logged as hangdown for coster 7
                // on station 2.
                station.Send("{\"MSG\":33,\"SRC_AD\":7,\"CHR_N\":2,\"R_GRP\":0}");
                Assert.Contains("| coster = 7 | station = 2", terminal.WaitAction("hangdown"));
            }
        }

        [Fact]
        public void Job05_UnconfirmedActivationIsRetriedThenReported()
        {
            using (var station = new Station())
            using (var terminal = new Terminal(Terminal.Config(station.Port)))
            {
                // With nothing confirmed, the acknowledgement of 32 is sent exactly three times
                // and MSG 34 is never sent.
                station.Confirm.Clear();
                Attach(terminal, station);
                terminal.WaitAction("noneactivation");
                station.Wait("\"ACK_MSG\":32", 3);
                terminal.Wait("(2-я попытка)");
                Assert.Equal(3, station.Received.Count(j => j.Contains("\"ACK_MSG\":32")));
                Assert.DoesNotContain("\"MSG\":34", string.Concat(station.Received));
            }
        }

        [Fact]
        public void Job05_UnconfirmedOrderNumberIsRetriedThenReported()
        {
            using (var station = new Station())
            using (var terminal = new Terminal(Terminal.Config(station.Port)))
            {
                // Only 34 goes unconfirmed. The noneattachment entry carries reason/tries = 1, MSG
                // 34 reaches the station at least three times, and no success text appears.
                station.Confirm.Remove(34);
                Attach(terminal, station);
                Assert.Contains("| coster = 12 | order = 12 | station = 2 | reason/tries = 1", terminal.WaitAction("noneattachment"));
                station.Wait("\"MSG\":34", 3);
                Assert.DoesNotContain(terminal.Lines, l => l.Contains("успешно привязан"));
            }
        }

        [Fact]
        public void Job06_ReadyOrderCallsItsCoster()
        {
            using (var station = new Station())
            using (var terminal = new Terminal(Terminal.Config(station.Port)))
            {
                Attach(terminal, station);
                terminal.Wait("успешно привязан костер 12");
                // A ticket still cooking must not trigger a call. The menu round-trip gives the
                // host time to handle that line before the trace is checked for the ready-order
                // handler.
                terminal.Send("kitchen 12 Иван Prepared Cooking");
                terminal.Send("menu");
                terminal.Wait("1: Костер плагин:   Выход");
                Assert.DoesNotContain("ОтмечаетсяПриготовленныйЗаказ", terminal.Trace);
                terminal.Send("kitchen 12 Иван Prepared Issued");
                Assert.Contains("| coster = 12 | order = 12 | station = 2", terminal.WaitAction("call"));
                // The trailing comma in "\"MSG\":1," keeps MSG 16 and other types starting with 1
                // from matching. The call goes out exactly twice, both times to address 12.
                Assert.All(station.Wait("\"MSG\":1,", 2), j => Assert.Contains("\"DST_AD\":12,", j));
                Assert.Equal(2, station.Received.Count(j => j.Contains("\"MSG\":1,")));
            }
        }

        [Fact]
        public void Job06_UnconfirmedCallIsRetriedThenReported()
        {
            using (var station = new Station())
            using (var terminal = new Terminal(Terminal.Config(station.Port)))
            {
                // Without confirmations for MSG 1, the call is repeated until at least six MSG 1
                // frames have reached the station, and then the error and nonecall entry follow.
                station.Confirm.Remove(1);
                Attach(terminal, station);
                terminal.Wait("успешно привязан костер 12");
                terminal.Send("kitchen 12 Иван Prepared");
                terminal.Wait("ОШИБКА [R-CALL PLUGIN]: Костер 12 не получил уведомления о готовности");
                terminal.WaitAction("nonecall");
                station.Wait("\"MSG\":1,", 6);
            }
        }

        [Fact]
        public void Job07_LinkRetriesRefusedStationThenSetsItUp()
        {
            // Nothing listens on this port at first, so the plug-in's first connection attempts
            // are refused and it shows its warning. The station is then started on the same port.
            int port = Poll.FreePort();
            using (var terminal = new Terminal(Terminal.Config(port)))
            {
                terminal.Wait("ПРЕДУПРЕЖДЕНИЕ [R-CALL PLUGIN]: Попытка подключения к БПА 127.0.0.1");
                using (var station = new Station(port))
                {
                    // The first frame must be a request of type 51 with these fields, followed by
                    // 16 and 70 before the ready notice.
                    Assert.Contains("\"REQ\":1,\"MSG\":51,\"SRC_CL\":1,\"MID\":1,\"N_TO_N\":100", station.Wait("\"MSG\":51").First());
                    station.Wait("\"MSG\":16");
                    station.Wait("\"MSG\":70");
                    terminal.Wait("УВЕДОМЛЕНИЕ [R-CALL PLUGIN]: DrateRia Coster Plugin готов к работе");
                    // An unsolicited 16 with version 2.1 and WLA_TRANSP_MODE 1 must be traced as
                    // firmware 2.1 with the binary protocol on.
                    station.Send("{\"MSG\":16,\"DEV_TYPE\":\"WLA\",\"DEV_VER\":\"2.1\",\"WLA_TRANSP_MODE\":1}");
                    Poll.Until(() => terminal.Trace, t => t.Contains("ПРОШИВКА: 2.1,  БИНАРНЫЙ_ПРОТОКОЛ: ON"), "ответ 16 в журнале");
                }
            }
        }

        [Fact]
        public void Job08_MasterSharesBindsAndRelaysStation()
        {
            // A four-letter name repeated 30 times gives a 120-character user name, which has to
            // survive the bind sharing between terminals.
            string masterWaiter = string.Concat(Enumerable.Repeat("Иван", 30));
            using (var station = new Station())
            using (var master = new Terminal(Terminal.Config(station.Port)))
            {
                master.SignIn(masterWaiter);
                station.Wait("\"MSG\":70");
                using (var slave = new Terminal(Slave))
                {
                    slave.Wait("DrateRia Coster Plugin готов к работе");
                    // The slave's host session uses the master's user, while the plug-in sign-in
                    // on the slave is for a second user. Each terminal must then list the other's
                    // bind: charger 2 from the master, charger 3 from the slave.
                    slave.Login(masterWaiter);
                    slave.SignIn("Пётр");
                    slave.WaitBinds($"SET sMapWaiterCharger[{masterWaiter}] = 2");
                    slave.Send("menu 0");
                    slave.Wait(masterWaiter + " [Вошел, зарядка: 2]");
                    slave.Send("");
                    master.Login("Пётр");
                    master.WaitBinds("SET sMapWaiterCharger[Пётр] = 3");
                    master.Send("menu 0");
                    master.Wait("Пётр [Вошел, зарядка: 3]");
                    master.Send("");

                    // A coster taken from charger 3 belongs to the slave's user. Only the slave
                    // logs the hang-up, although the station is connected to the master.
                    station.Send("{\"MSG\":32,\"SRC_AD\":9,\"CHR_N\":3,\"R_GRP\":0}");
                    Assert.Contains("| coster = 9 | station = 3", slave.WaitAction("hangup"));
                    Assert.DoesNotContain("hangup", master.Actions);

                    slave.SignIn("Анна");
                    master.WaitBinds("SET sMapWaiterCharger[Анна] = 3");
                    // Killing the slave gives it no chance to sign out. The master is expected to
                    // drop that bind on its own within 60 s and then list the user as not signed
                    // in.
                    slave.Kill();
                    master.WaitBinds("REMOVE KEY ZERO VALUE sMapWaiterCharger.ContainsKey(Анна)", 60);
                    master.Login("Анна");
                    master.Send("menu 0");
                    master.Wait("Анна [Не вошел]");
                    master.Send("");
                }
            }
        }

        [Fact]
        public void Job09_SlaveAttachesAndCallsCosterThroughMaster()
        {
            using (var station = new Station())
            using (var master = new Terminal(Terminal.Config(station.Port)))
            {
                station.Wait("\"MSG\":70");
                // The master has no one signed in. The slave's bill, the coster frames and the
                // call all pass through the master's station link, and the master's action log
                // stays empty.
                using (var slave = new Terminal(Slave))
                {
                    slave.Wait("УВЕДОМЛЕНИЕ [R-CALL PLUGIN]:  DrateRia Coster Plugin готов к работе ");
                    slave.SignIn("Пётр");
                    slave.Send("order 13 Bill Пётр");
                    slave.Wait(TakeCoster);
                    station.Send("{\"MSG\":32,\"SRC_AD\":9,\"CHR_N\":3,\"R_GRP\":0}");
                    slave.Wait("К заказу 13 успешно привязан костер 13");
                    // The acknowledgement to coster 9 must carry DAT 3, the slave's charger
                    // number.
                    Assert.Contains("\"DST_AD\":9,\"DAT\":3,", station.Wait("\"ACK_MSG\":32").First());
                    slave.Send("kitchen 13 Пётр Prepared");
                    slave.WaitAction("call");
                    Assert.Empty(master.Actions);
                }
            }
        }

        [Fact]
        public void Job10_PageShowsLogAndSavesSettings()
        {
            using (var station = new Station())
            using (var terminal = new Terminal(Terminal.Config(station.Port).Replace("\"http_connection\":false", "\"http_connection\":true")))
            using (var web = new WebClient { Encoding = Encoding.UTF8 })
            {
                // A WebException counts as the page not being up yet, so polling continues until
                // the plug-in's HTTP server answers.
                string page = Poll.Until(() => { try { return web.DownloadString("http://localhost:7788/"); } catch (WebException) { return ""; } }, p => p != "", "страница");
                Assert.Contains("/settings.js", page);
                Assert.Contains("Http управление активированно", web.DownloadString("http://localhost:7788/log.js"));
                string settings = web.DownloadString("http://localhost:7788/settings.js");
                Assert.Contains("\"wla_ip\":\"127.0.0.1\",\"charger_number\":\"2\"", settings);

                // Posts the settings with charger_number changed and returns the status. Error
                // statuses are read from the exception's response, so a 403 comes back as a value
                // instead of throwing.
                Func<string, string, HttpStatusCode> post = (origin, charger) =>
                {
                    var request = (HttpWebRequest)WebRequest.Create("http://localhost:7788/settings.js");
                    request.Method = "POST";
                    request.Timeout = 5000;
                    request.Headers["Origin"] = origin;
                    byte[] body = Encoding.UTF8.GetBytes(settings.Replace("\"charger_number\":\"2\"", "\"charger_number\":\"" + charger + "\""));
                    using (var stream = request.GetRequestStream())
                        stream.Write(body, 0, body.Length);
                    try
                    {
                        using (var answer = (HttpWebResponse)request.GetResponse())
                            return answer.StatusCode;
                    }
                    catch (WebException e) when (e.Response != null)
                    {
                        return ((HttpWebResponse)e.Response).StatusCode;
                    }
                };
                // A post from a foreign Origin must be refused with 403 and leave the served
                // settings unchanged. A post from the page's own origin must succeed and reach
                // both the page and the settings file.
                Assert.Equal(HttpStatusCode.Forbidden, post("http://example.com", "6"));
                Assert.Contains("\"charger_number\":\"2\"", web.DownloadString("http://localhost:7788/settings.js"));
                Assert.Equal(HttpStatusCode.OK, post("http://localhost:7788", "5"));
                Assert.Contains("\"charger_number\":\"5\"", web.DownloadString("http://localhost:7788/settings.js"));
                Assert.Contains("\"charger_number\":\"5\"", File.ReadAllText(terminal.SettingsFile));
            }
        }

        [Fact]
        public void Job11_ActionLogsAreUploadedToFtpVault()
        {
            string vault = Path.Combine(Path.GetTempPath(), "vault-" + Guid.NewGuid());
            Directory.CreateDirectory(vault);
            int ftpPort = Poll.FreePort();
            // A pyftpdlib server with write access and a fixed account serves the vault directory.
            // Its stderr is read so that its log output is drained from the redirected pipe.
            using (var ftp = Process.Start(new ProcessStartInfo("/usr/bin/python3", $"-m pyftpdlib -i 127.0.0.1 -p {ftpPort} -w -u kassa -P secret -d {vault}") { UseShellExecute = false, RedirectStandardError = true }))
            using (var station = new Station())
            {
                ftp.BeginErrorReadLine();
                // The name uses today's date in yyyyMMdd form, following the plug-in's naming of
                // the day's action log for charger 2.
                string name = $"BRIBEZA_ACTIONS_Zal_STATION2_{DateTime.Now:yyyyMMdd}.log";
                // Waits until the FTP port accepts a TCP connection before the terminal starts, so
                // the plug-in's first upload finds the server up.
                Poll.Until(() => { try { new System.Net.Sockets.TcpClient("127.0.0.1", ftpPort).Close(); return true; } catch { return false; } }, up => up, "FTP");
                // The prepare callback seeds an action log before the host starts. The test
                // expects that file to appear, content intact, under BRIBEZA_ACTIONS in the vault.
                using (var terminal = new Terminal(
                    Terminal.Config(station.Port, more: $",\"use_remote_vault\":true,\"remote_vault_host\":\"127.0.0.1\",\"remote_vault_port\":{ftpPort},\"remote_vault_user\":\"kassa\",\"remote_vault_password\":\"secret\""),
                    dir => { Directory.CreateDirectory(Path.Combine(dir, "iiko/CashServer/Logs/BRIBEZA_ACTIONS")); File.WriteAllText(Path.Combine(dir, "iiko/CashServer/Logs/BRIBEZA_ACTIONS", name), "signin | вчерашняя смена\n"); }))
                {
                    string uploaded = Path.Combine(vault, "BRIBEZA_ACTIONS", name);
                    Poll.Until(() => File.Exists(uploaded) ? File.ReadAllText(uploaded) : "", text => text.Contains("signin | вчерашняя смена"), "файл в хранилище");
                }
                ftp.Kill();
            }
        }

        [Fact]
        public void Job12_RemindsToSignInAndShowsNoticesOnePerTimeout()
        {
            // No station listens on this port. With iiko_message_timeout set to 2, notices must
            // not appear faster than one per timeout.
            using (var terminal = new Terminal(Terminal.Config(Poll.FreePort()).Replace("\"iiko_message_timeout\":0", "\"iiko_message_timeout\":2")))
            {
                terminal.Wait("ОШИБКА [R-CALL PLUGIN]: Необходимо войти в плагин DrateRia", seconds: 30);
                var shown = new System.Collections.Generic.List<DateTime>();
                // The count starts at the number of tagged lines already shown. Each later
                // increase records the moment it was seen, and the loop stops after three such
                // moments.
                for (int count = terminal.Wait("[R-CALL PLUGIN]").Length; shown.Count < 3;)
                {
                    int now = Poll.Until(() => terminal.Lines.Count(l => l.Contains("[R-CALL PLUGIN]")), n => n > count, "уведомление");
                    for (; count < now; count++)
                        shown.Add(DateTime.Now);
                }
                // Two notices seen in the same poll get equal timestamps and a gap of 0, so this
                // check also fails if notices arrive in a burst. The threshold of 1.5 s allows for
                // the 100 ms polling step.
                Assert.All(shown.Zip(shown.Skip(1), (a, b) => (b - a).TotalSeconds), gap => Assert.True(gap > 1.5, gap.ToString()));
            }
        }

        [Fact]
        public void Job13_CafeSessionResetsLocalBind()
        {
            using (var station = new Station())
            using (var terminal = new Terminal(Terminal.Config(station.Port)))
            {
                terminal.SignIn("Иван");
                // After the shift closes, the user is no longer bound: a bill gets NoManager and
                // the menu shows the user as not signed in. Signing in again through the menu adds
                // a second signin entry.
                terminal.Send("shift close");
                terminal.Send("order 12 Bill Иван");
                terminal.Wait(NoManager);
                terminal.Send("menu 0");
                terminal.Wait("0: Иван [Не вошел]");
                terminal.Send("0");
                terminal.Send("y");
                terminal.Send("y");
                Poll.Until(() => terminal.Actions.Split('\n').Count(l => l.StartsWith("signin")), n => n == 2, "второй вход");
                terminal.Send("shift open");
                terminal.Send("order 14 Bill Иван");
                // NoManager must have been shown twice, so after the shift reopens, the bill is
                // refused again despite the sign-in made while the shift was closed.
                terminal.Wait(NoManager, 2);
            }
        }
    }
}
