/*
 * Rotates a three-generation backup of KalmiaDB.accdb at most once per calendar day. Main compares
 * the date in bk_date.txt with today's. When they differ, it reads the database folder from
 * kalmia.xml, copies destDirName2 into destDirName3, then destDirName1 into destDirName2, then the
 * database into destDirName1, and finally records today's date. Copying oldest-first moves each
 * generation on before it is overwritten.
 */
using System;
using System.Linq;
using System.Xml.Linq;
using System.IO;
using System.Text;

namespace dbbk_for_Kalmia1
{
    class Program
    {
        /// <summary>
        /// Stays null until Main reads a dbdir value from kalmia.xml.
        /// </summary>
        public static string dbDirName = null;
        /// <summary>
        /// Holds one line: the yyyy/MM/dd date of the last completed rotation.
        /// </summary>
        private static string bkfilename = "bk_date.txt";
        private static string dbname = "KalmiaDB.accdb";

        public static string destDirName1 = "今日";
        public static string destDirName2 = "前回";
        public static string destDirName3 = "前々回";

        static void Main(string[] args)
        {
            string bkDateStr;
            XElement kalmiaEles;
            IOrderedEnumerable<XElement> targetEles;
            DateTime dt;
            int i=0;
            string dtstr;

            try{
                dt = DateTime.Today;
                dtstr = dt.ToString("yyyy/MM/dd");

                // OpenOrCreate turns a missing file into an empty one, so ReadLine returns null,
                // which never equals dtstr and forces a first backup.
                FileStream fs = new FileStream(bkfilename, FileMode.OpenOrCreate);
                StreamReader sr = new StreamReader(fs, System.Text.Encoding.GetEncoding(932)); 
                bkDateStr = sr.ReadLine();
                sr.Close();
                fs.Close();

	            // The date is written only after every copy succeeds, so an interrupted run is
	            // repeated on the next start.
	            if (bkDateStr != dtstr){
                    kalmiaEles = XElement.Load("kalmia.xml");
                    // Every child element's id must parse as an integer. All kept keys equal 119,
                    // and the sort is stable, so document order is kept.
                    targetEles = kalmiaEles.Elements()
                            .Where(ele => int.Parse(ele.Element("id")
                            .Value) == 119).OrderByDescending(ele => ele.Element("id").Value);

                    // When several elements match, the last one in document order sets dbDirName.
                    foreach (var ele in targetEles)
                    {
                        dbDirName = ele.Element("dbdir").Value;
                        i++;
                    }
                    // A new folder takes its attributes from its newer neighbour; destDirName1
                    // takes them from the database folder.
                    if (!System.IO.Directory.Exists(destDirName1))
                    {
                        //フォルダを作成する
                        System.IO.Directory.CreateDirectory(destDirName1);
                        System.IO.File.SetAttributes(destDirName1,
                                                System.IO.File.GetAttributes(dbDirName));
                    }

                    if (!System.IO.Directory.Exists(destDirName2))
                    {
                        //フォルダを作成する
                        System.IO.Directory.CreateDirectory(destDirName2);
                        System.IO.File.SetAttributes(destDirName2,
                                                System.IO.File.GetAttributes(destDirName1));
                    }
                    if (!System.IO.Directory.Exists(destDirName3))
                    {
                        //フォルダを作成する
                        System.IO.Directory.CreateDirectory(destDirName3);
                        System.IO.File.SetAttributes(destDirName3,
                                                System.IO.File.GetAttributes(destDirName2));
                    }

            	    //コピー先のディレクトリ名の末尾に区切り文字を付ける
            	    if (destDirName3[destDirName3.Length - 1] !=
                        System.IO.Path.DirectorySeparatorChar)
                	    destDirName3 = destDirName3 + System.IO.Path.DirectorySeparatorChar;

                    // Same-named files in destDirName3 are overwritten, and files present only
                    // there remain.
                    string[] files = System.IO.Directory.GetFiles(destDirName2);
                    foreach (string file in files){
                        //ファイルをコピーし、同名ファイルがあるときは、常に上書きする
                        System.IO.File.Copy(file, destDirName3 + System.IO.Path.GetFileName(file), true);
                    }

            	    //コピー先のディレクトリ名の末尾に区切り文字を付ける
            	    if (destDirName2[destDirName2.Length - 1] !=
                        System.IO.Path.DirectorySeparatorChar)
                	    destDirName2 = destDirName2 + System.IO.Path.DirectorySeparatorChar;

                    // destDirName1 is copied into destDirName2 only after destDirName2 has been
                    // copied on. Swapping these blocks would lose the previous generation.
                    files = System.IO.Directory.GetFiles(destDirName1);
                    foreach (string file in files){
                        //ファイルをコピーし、同名ファイルがあるときは、常に上書きする
                        System.IO.File.Copy(file, destDirName2 + System.IO.Path.GetFileName(file), true);
                    }

            	    //コピー先のディレクトリ名の末尾に区切り文字を付ける
            	    if (destDirName1[destDirName1.Length - 1] !=
                        System.IO.Path.DirectorySeparatorChar)
                	    destDirName1 = destDirName1 + System.IO.Path.DirectorySeparatorChar;

                    files = System.IO.Directory.GetFiles(dbDirName);
                    foreach (string file in files){
                        string fNm=System.IO.Path.GetFileName(file);
                        // Only the file named exactly dbname is copied, compared case-sensitively.
                        if (fNm == dbname)
                        { 
                            System.IO.File.Copy(file, destDirName1 + System.IO.Path.GetFileName(file), true);
                        }
                    }

                    System.Text.Encoding enc = System.Text.Encoding.GetEncoding("Shift_JIS");
                    // false truncates the file, so it keeps a single date line for the next run's
                    // ReadLine.
                    System.IO.StreamWriter sw = new System.IO.StreamWriter(
                            bkfilename,
                            false, //true:追加 false:上書き
                            enc);
                    sw.WriteLine(dtstr);
                    sw.Close();
            	}
            }catch(IndexOutOfRangeException e){
                System.Console.WriteLine(e);
            }
        }

    }
}
