using System;
using com.brarivik.servlet.client.SimpleRankingServerClient;
using com.brarivik.util.HttpRequestClientConsole;

namespace HttpRequestClientConsole
{
    class Program
    {
        static void Main(string[] args)
        {
            SimpleRankingServerClient client
                = new SimpleRankingServerClient();
            // Exit code -1 when no command or an unknown command is given.
            if (args.Length <= 0)
            {
                System.Environment.Exit(-1);
            }

            if (args[0].Equals("getRanking"))
            {
                CsvWriter writer = new CsvWriter();
                // args[1] is the output CSV path; a missing argument throws before any request is
                // made. A failed request prints its error text and exits with -1.
                try
                {
                    writer.writeCsv(args[1],client.recieveRankingOfList("notitle"));
                }
                catch (System.Net.WebException e)
                {
                    Console.WriteLine(e.Message);
                    System.Environment.Exit(-1);
                }
                System.Environment.Exit(0);
            }
            else if (args[0].Equals("putRanking"))
            {
                // Usage: putRanking <name> <score>. Int64.Parse throws on a non-numeric score. The status
                // message from sendScore is printed, and the exit code is -1 unless it reports success.
                long score = Int64.Parse(args[2]);
                String message = client.sendScore("notitle", args[1], score);
                Console.WriteLine(message);
                System.Environment.Exit(message.Equals(SimpleRankingServerClient.SEND_SCORE_SUCCESS_MESSAGE) ? 0 : -1);
            }

            System.Environment.Exit(-1);
        }
    }
}
