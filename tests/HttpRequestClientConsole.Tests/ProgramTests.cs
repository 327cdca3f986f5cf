/*
 * Tests the console program as a child process and the client class in-process against
 * FakeServlet. The process tests send the program's traffic to the servlet through http_proxy.
 * They check the exit code, the posted form body and the written file. The in-process tests point
 * the client at servlet.url and check the text it returns for a success, a failure, an unreachable
 * server and an answer it cannot parse.
 */
using System;
using System.Diagnostics;
using System.IO;
using com.brarivik.servlet.client.SimpleRankingServerClient;
using Xunit;

namespace HttpRequestClientConsole.Tests
{
    public class ProgramTests
    {
        // Starts the built program as a process; the servlet URL in the code is reached through
        // http_proxy, as a user would point it at a stand-in.
        private static int run(FakeServlet servlet, params String[] args)
        {
            ProcessStartInfo start = new ProcessStartInfo("dotnet");
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "HttpRequestClientConsole.dll"));
            foreach (String arg in args)
            {
                start.ArgumentList.Add(arg);
            }
            // Both spellings are removed so that an inherited exclusion list cannot make the child
            // bypass the proxy.
            start.Environment.Remove("no_proxy");
            start.Environment.Remove("NO_PROXY");
            if (servlet != null)
            {
                // With no servlet, no proxy is set. This case is only used for runs expected to
                // fail before any request.
                start.Environment["http_proxy"] = "http://127.0.0.1:" + servlet.port;
            }
            using (Process process = Process.Start(start))
            {
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        [Fact]
        public void putRankingPostsShiftJisNameAndScore()
        {
            using (FakeServlet servlet = new FakeServlet("inlang=ja&request_status_code=3001&result=success"))
            {
                Assert.Equal(0, run(servlet, "putRanking", "テスト", "120"));
                // The name arrives percent-encoded from its Shift_JIS bytes, and the score stays
                // plain digits.
                Assert.Equal("inlang=ja&word_code=shift-jis&request_status_code=3001&name=%83e%83X%83g&score=120", servlet.body);
            }
        }

        [Fact]
        public void getRankingWritesShiftJisCsvInOrderOrFailsWithMinusOne()
        {
            String path = Path.GetTempFileName();
            // The count field is 2. The last two fields do not make a full name, score and date
            // triple, and the expected file holds only the first two entries.
            using (FakeServlet servlet = new FakeServlet("inlang=ja&request_status_code=5001&ranking=2,太郎,300,2026-01-02 10:00:00,花子,200,2026-01-01 09:00:00,半端,100"))
            {
                Assert.Equal(0, run(servlet, "getRanking", path));
                Assert.Equal("inlang=ja&word_code=shift-jis&request_status_code=5001", servlet.body);
            }
            // Each field is quoted and followed by a comma, and each entry ends in CRLF.
            byte[] expected = FakeServlet.shiftJis.GetBytes("\"太郎\",\"300\",\"2026-01-02 10:00:00\",\r\n\"花子\",\"200\",\"2026-01-01 09:00:00\",\r\n");
            Assert.Equal(expected, File.ReadAllBytes(path));
            // A disposed servlet leaves its port with nothing listening, so the proxied request
            // fails.
            FakeServlet stopped = new FakeServlet("");
            stopped.Dispose();
            // The program returns -1. Where the exit status keeps only its low byte, -1 is read as
            // 255.
            Assert.Equal(255, run(stopped, "getRanking", path));
            // A failed fetch must leave the file written by the earlier run untouched.
            Assert.Equal(expected, File.ReadAllBytes(path));
            File.Delete(path);
        }

        [Fact]
        public void noOrUnknownCommandExitsWithMinusOne()
        {
            Assert.Equal(255, run(null));
            Assert.Equal(255, run(null, "unknown"));
        }

        [Fact]
        public void sendScoreReturnsStatusMessageOrRawText()
        {
            SimpleRankingServerClient client = new SimpleRankingServerClient();
            using (FakeServlet servlet = new FakeServlet("inlang=ja&request_status_code=3001&result=success"))
            {
                client.setServletURL(servlet.url);
                Assert.Equal("スコアの送信に成功しました。", client.sendScore("notitle", "bob", 1));
                // The servlet reads answer on each request, so the next call gets the failure
                // reply.
                servlet.answer = "inlang=ja&request_status_code=3001&result=failure";
                Assert.Equal("スコアの送信に失敗しました。サーバ通信エラーです。", client.sendScore("notitle", "bob", 1));
            }
            // freePort returns a port with no listener, so the connection is refused.
            client.setServletURL("http://127.0.0.1:" + FakeServlet.freePort() + "/");
            Assert.StartsWith("通信に失敗しました\r\n", client.sendScore("notitle", "bob", 1));
        }

        [Fact]
        public void recieveRankingNumbersRanksFromOneOrReturnsShortAnswer()
        {
            SimpleRankingServerClient client = new SimpleRankingServerClient();
            using (FakeServlet servlet = new FakeServlet("inlang=ja&request_status_code=5001&ranking=2,太郎,300,d1,花子,200,d2"))
            {
                client.setServletURL(servlet.url);
                // Ranks are numbered from 1 in the order the entries arrive.
                Assert.Equal("第1位  太郎 さん  スコア : 300  登録日時 :  d1\r\n第2位  花子 さん  スコア : 200  登録日時 :  d2\r\n", client.recieveRanking("notitle"));
                servlet.answer = "error";
                // An answer without the expected fields comes back unchanged.
                Assert.Equal("error", client.recieveRanking("notitle"));
            }
        }

        [Fact]
        public void postRequestTestShowsEachKeyAndValueOfTheAck()
        {
            using (FakeServlet servlet = new FakeServlet("inlang=ja&request_status_code=1001&word=インターネット"))
            {
                String shown = new SimpleRankingServerClient().postRequestTest(servlet.url);
                Assert.Equal("inlang=ja&word_code=shift-jis&request_status_code=1001&word=%83C%83%93%83%5e%81%5b%83l%83b%83g", servlet.body);
                // The raw answer comes first, then one line for each key and value in the order
                // they were sent.
                Assert.Equal("inlang=ja&request_status_code=1001&word=インターネット\r\nkey : inlang value : ja\r\nkey : request_status_code value : 1001\r\nkey : word value : インターネット\r\n", shown);
            }
        }
    }
}
