/*
 * Talks to a ranking servlet through HTTP form POSTs whose text is Shift_JIS. sendScore,
 * recieveRanking and recieveRankingOfList each build a percent-encoded request body carrying a
 * request_status_code, send it through post, and pass the reply text to a parser. Replies are
 * '&'-separated key=value fields, and the parsers read only the value of the third field. The
 * Shift_JIS encoding is created once in the constructor and is shared by request encoding and
 * response decoding. setServletURL replaces the target URL for every later request.
 */
using System;
using System.Net;
using System.IO;
using System.Web;
using System.Collections.Generic;
namespace com.brarivik.servlet.client.SimpleRankingServerClient
{
    public class SimpleRankingServerClient
    {
        /// <summary>
        /// Name handed to Encoding.GetEncoding; the request bodies spell the same name literally in
        /// their word_code field.
        /// </summary>
        public const String SERVLET_ENCODING = "shift-jis";
        /// <summary>
        /// These codes go into the request_status_code field; the servlet URL is the same for every
        /// request, so this field selects the operation.
        /// </summary>
        public const int REQUEST_STATUS_ACK = 1001;
        public const int REQUEST_STATUS_PUT_NEW_RANKDATA = 3001;
        public const int REQUEST_STATUS_GET_LAST_RANKINFO = 5001;
        /// <summary>
        /// sendScore returns exactly this string on success, and Program compares against it to
        /// pick exit code 0.
        /// </summary>
        public const String SEND_SCORE_SUCCESS_MESSAGE = "スコアの送信に成功しました。";

        String rankingServletUrl = "http://ranking.example/SimpleRankingServer/servlet/rankserv";

        /// <summary>
        /// Used both to percent-encode names into request bodies and to decode response streams.
        /// </summary>
        System.Text.Encoding enc;

        public SimpleRankingServerClient()
        {
             // Registering the code-pages provider must come first, because on .NET Core and later
             // GetEncoding throws for Shift_JIS without it.
             System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
             enc = System.Text.Encoding.GetEncoding(SERVLET_ENCODING);
        }

        /// <summary>
        /// Sends a fixed acknowledgement request and returns the raw reply, a blank line, then one
        /// "key : value" line per reply field; unlike post, it lets network exceptions propagate.
        /// </summary>
        internal string postRequestTest(string servletURL) {
            string rtString = "";

            //送信データの作成
            // The word is percent-encoded as Shift_JIS bytes, so the whole body stays ASCII and
            // the ASCII byte conversion below loses nothing.
            string postData = "inlang=ja&word_code=shift-jis&request_status_code=" + REQUEST_STATUS_ACK + "&word=" + HttpUtility.UrlEncode("インターネット",enc);
            byte[] postDataBytes = System.Text.Encoding.ASCII.GetBytes(postData);

            //リクエストオブジェクトを作成
            System.Net.WebRequest req = System.Net.WebRequest.Create(servletURL);
            req.Method = "POST";
            req.ContentType = "application/x-www-form-urlencoded";
            req.ContentLength = postDataBytes.Length;

            //リクエストデータストリームの取得
            System.IO.Stream reqStream = req.GetRequestStream();

            //リクエストデータストリームに送信データを書き込む
            reqStream.Write(postDataBytes, 0, postDataBytes.Length);
            reqStream.Close();

            //サーバからのレスポンスを受信するためのオブジェクト取得
            System.Net.WebResponse res = req.GetResponse();

            //ストリームを取得して、レスポンスを読みとる
            System.IO.Stream resStream = res.GetResponseStream();

            // The reply is decoded as Shift_JIS, matching the word_code sent in the request.
            System.IO.StreamReader sr = new System.IO.StreamReader(resStream, enc);
            string data = sr.ReadToEnd();
            rtString += data;

            //切断
            sr.Close();
            resStream.Close();

            // Throws if any reply field lacks '=' or a key repeats.
            Dictionary<String, String> returnValueDictionary = convertSrvletQueryWordsToDictionary(data);

            rtString += ("\r\n");
            foreach (String s in returnValueDictionary.Keys)
            {
                rtString += ("key : " + s + " value : " + returnValueDictionary[s] + "\r\n");
            }

            return rtString;
        }

        /// <summary>
        /// Name is percent-encoded as Shift_JIS bytes and score is written in decimal, so the body
        /// is pure ASCII as post requires.
        /// </summary>
        public String sendScore(String gameId, String name, long score)
        {
            String requestWord
                = "inlang=ja&word_code=shift-jis&request_status_code="
                + REQUEST_STATUS_PUT_NEW_RANKDATA
                + "&name="
                + HttpUtility.UrlEncode(name,enc)
                + "&score="
                + score;

            String returnString = this.post(rankingServletUrl, requestWord);
            // A transport failure reaches parseStatus as post's error text, which has too few
            // fields and is returned as is.
            return parseStatus(returnString);
        }

        public String recieveRanking(String gameId)
        {
            String requestWord
                = "inlang=ja&word_code=shift-jis&request_status_code="
                + REQUEST_STATUS_GET_LAST_RANKINFO;

            String returnString = this.post(rankingServletUrl, requestWord);
            return parseRankingInfo(returnString);
        }

        public List<List<String>> recieveRankingOfList(String gameId)
        {
            String requestWord
                = "inlang=ja&word_code=shift-jis&request_status_code="
                + REQUEST_STATUS_GET_LAST_RANKINFO;

            String returnString = this.post(rankingServletUrl, requestWord);
            return parserRankingInfoForList(returnString);
        }

        /// <summary>
        /// Maps the third reply field's value to a message: "success" gives
        /// SEND_SCORE_SUCCESS_MESSAGE, anything else the failure message.
        /// </summary>
        private String parseStatus(String returnRowData)
        {
            String[] statusArray = returnRowData.Split('&');
            // Short replies, including post's failure text, are returned unchanged so the caller
            // can show them.
            if (statusArray.Length < 3)
            {
                return returnRowData;
            }
            String[] wordArray = statusArray[2].Split('=');
            if (wordArray[1].Equals("success"))
            {
                return SEND_SCORE_SUCCESS_MESSAGE;
            }
            else
            {
                return "スコアの送信に失敗しました。サーバ通信エラーです。";
            }
        }

        private String parseRankingInfo(String returnRowData)
        {
            String[] statusArray = returnRowData.Split('&');
            if (statusArray.Length < 3)
            {
                return returnRowData;
            }
            String[] wordArray = statusArray[2].Split('=');
            String word = wordArray[1];
            // Element 0 of this list is skipped; after it, entries come in name, score, date
            // triples.
            String[] rankingInfos = word.Split(',');

            String rankingString = "";
            // For "x,A,100,t1,B,90,t2" (7 items) i is 1 then 4, giving ranks 1/3+1=1 and 4/3+1=2;
            // at i=7 the loop stops, and any trailing partial triple is dropped.
            for (int i = 1; i + 2 < rankingInfos.Length; i += 3)
            {
                rankingString += ("第" + (i / 3 + 1) + "位  "
                    + rankingInfos[i] + " さん  スコア : " + rankingInfos[i + 1] + "  登録日時 :  " + rankingInfos[i + 2]
                    + "\r\n"
                );
            }

            return rankingString;
        }

        /// <summary>
        /// Throws a WebException carrying the raw response or error text when it has fewer than
        /// three '&amp;' fields.
        /// </summary>
        private List<List<String>> parserRankingInfoForList(String returnRowData)
        {
            List<List<String>> rtList = new List<List<String>>();

            String[] statusArray = returnRowData.Split('&');
            if (statusArray.Length < 3)
            {
                throw new WebException(returnRowData);
            }
            String[] wordArray = statusArray[2].Split('=');
            String word = wordArray[1];
            String[] rankingInfos = word.Split(',');

            // Same triple walk as parseRankingInfo, but each row is [name, score, date] for the
            // CSV writer.
            for (int i = 1; i + 2 < rankingInfos.Length; i += 3)
            {
                List<String> dataSet = new List<String>();
                dataSet.Add(rankingInfos[i]);
                dataSet.Add(rankingInfos[i + 1]);
                dataSet.Add(rankingInfos[i + 2]);
                    rtList.Add(dataSet);
            }

            return rtList;
        }

        /// <summary>
        /// Every exception inside the try is caught and turned into returned text, so callers see
        /// failures only as a short reply without the expected fields.
        /// </summary>
        internal String post(string servletURL, string postData) {
            String returnString = null;
            Stream reqStream = null;
            StreamReader sr = null;
            try
            {

                // ASCII is enough because callers percent-encode all non-ASCII text before it gets
                // here.
                byte[] postDataBytes = System.Text.Encoding.ASCII.GetBytes(postData);

                //リクエストオブジェクトを作成
                WebRequest req = System.Net.WebRequest.Create(servletURL);
                req.Method = "POST";
                req.ContentType = "application/x-www-form-urlencoded";
                req.ContentLength = postDataBytes.Length;

                //リクエストデータストリームの取得
                reqStream = req.GetRequestStream();

                //リクエストデータストリームに送信データを書き込む
                reqStream.Write(postDataBytes, 0, postDataBytes.Length);
                // Closing the request stream completes the body before GetResponse sends the
                // request and waits.
                reqStream.Close();

                //サーバからのレスポンスを受信するためのオブジェクト取得
                WebResponse res = req.GetResponse();

                //ストリームを取得して、レスポンスを読みとる
                Stream resStream = res.GetResponseStream();

                sr = new StreamReader(resStream, enc);
                returnString = sr.ReadToEnd();

            }
            catch (Exception e)
            {
                // Error text starts on its own line ahead of the exception message; it has no '&',
                // so the parsers treat it as a short reply.
                returnString = "通信に失敗しました\r\n";
                returnString += e.Message;
            }
            finally
            {
                // Runs on success and failure alike; closing a stream that was already closed has
                // no effect.
                if (sr != null)
                {
                    sr.Close();
                }
                if (reqStream != null)
                {
                    reqStream.Close();
                }
            }
            return returnString;
        }

        /// <summary>
        /// Splits on '&amp;' into fields and on '=' into key and value; text after a second '=' in
        /// a field is ignored.
        /// </summary>
        private Dictionary<String, String> convertSrvletQueryWordsToDictionary(String servletQueryWords)
        {
            Dictionary<String, String> returnDictionary = new Dictionary<String, String>();

            String[] wordsArray = servletQueryWords.Split('&');
            foreach (String s in wordsArray)
            {
                String[] wordPair = s.Split('=');
                returnDictionary.Add(wordPair[0], wordPair[1]);
            }

            return returnDictionary;
        }

        /// <summary>
        /// Affects only requests made after this call, since each method reads the field when it
        /// posts.
        /// </summary>
        internal void setServletURL(string servletURL)
        {
            rankingServletUrl = servletURL;
        }
    }
}
