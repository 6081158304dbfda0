/*
 * Holds a single shared table that maps message IDs to text from one CSV file and formats that
 * text on request. ReloadMessageCSV, which the constructor also runs, clears the table and tries
 * Resource\Language_{culture}.csv beside the entry assembly for the configured language, then the
 * current culture, then "en". It reads the first file found as UTF-8 rows of ID and text.
 * GetMessage looks up an ID and applies String.Format with the arguments. It returns fixed English
 * text, not an exception, for an unknown ID or mismatched arguments.
 */
using System;
using System.IO;
using System.Text;
using System.Collections;
using System.Reflection;
using GlobalCommon;
using GlobalCommon.IniData;
using GlobalCommon.GlobalFunction;

namespace GlobalCommon.ResourceStrings
{
    public sealed class MessageTable
    {
        #region public variable
        /// <summary>
        /// {0} takes a two-letter language code, so "ja" gives Resource\Language_ja.csv, resolved
        /// against the entry assembly's folder.
        /// </summary>
        public const string MESSAGE_FILE = @"Resource\Language_{0}.csv";
        #endregion

        #region private variable
        /// <summary>
        /// message search culture
        /// </summary>
        private string[] SearchCultureList = new string[] 
            { 
                IniManager.GetInstance().LanguageToCulture.TwoLetterISOLanguageName,
                System.Globalization.CultureInfo.CurrentCulture.TwoLetterISOLanguageName,
                "en"
            };

        /// <summary>
        /// message hashtable
        /// </summary>
        private Hashtable msgHash = new Hashtable();
        #endregion

        #region constant variable
        /// <summary>
        /// internal resource unfind
        /// </summary>
        private const string UNKNOWN_MSG = "Resource was not found.(ID:{0})";
        /// <summary>
        /// internal resource arguments error
        /// </summary>
        private const string INVALIDARGS_MSG = "Resource parameter is unjust.(ID:{0})";
        /// <summary>
        /// default string encord
        /// </summary>
        private const string DefaultEncoding = "utf-8";
        #endregion

        #region constructor
        /// <summary>
        /// constructor
        /// </summary>
        private MessageTable()
        {
            //read resource csv
            this.ReloadMessageCSV(false);
        }
        #endregion

        #region instance
        /// <summary>
        /// Marked volatile so the unlocked first check in GetInstance sees a fully built instance.
        /// </summary>
        private static volatile MessageTable Instance;
        /// <summary>
        /// ReloadMessageCSV also locks this object. The first load runs inside GetInstance's lock
        /// and re-enters it, which Monitor allows for the same thread.
        /// </summary>
        private static Object SyncRoot = new Object();
        public static MessageTable GetInstance()
        {
            if (MessageTable.Instance == null)
            {
                // To avoid UNNECESSARY SYNC !!
                lock (MessageTable.SyncRoot)
                {
                    // double check
                    if (MessageTable.Instance == null)
                        MessageTable.Instance = new MessageTable();
                }
            }
            return MessageTable.Instance;
        }
        #endregion

        #region public method
        /// <summary>
        /// is available
        /// </summary>
        /// <returns>true or false</returns>
        public bool IsAvailable()
        {
            // Becomes true once at least one row is loaded; a missing file or a failed reload
            // leaves it false.
            if (this.msgHash.Count == 0)
                return false;
            else
                return true;
        }

        /// <summary>
        /// resource get
        /// </summary>
        /// <param name="id">resource unique ID</param>
        /// <param name="args">message argument</param>
        /// <returns>string message</returns>
        public string GetMessage(string id, params string[] args)
        {
            string ExportMessage = "";
            try
            {
                object message = this.msgHash[id];
                if (message != null)
                {
                    // Without arguments the text is returned as stored, so any braces in it are
                    // not treated as placeholders.
                    if ((args == null) || (args.Length == 0))
                    {
                        ExportMessage = message.ToString();
                    }
                    else
                    {
                        try
                        {
                            ExportMessage = String.Format(message.ToString(), args);
                        }
                        catch (FormatException)
                        {
                            // For example, text "{1}" with only one argument throws
                            // FormatException and yields the INVALIDARGS_MSG text.
                            ExportMessage = String.Format(INVALIDARGS_MSG, id);
                        }
                    }
                }
                else
                {
                    // An unknown ID gives UNKNOWN_MSG with the ID filled in, so callers always get
                    // a non-empty string.
                    ExportMessage = String.Format(UNKNOWN_MSG, id);
                }
            }
            catch
            {
                //not error process
                ExportMessage = String.Format(UNKNOWN_MSG, id);
            }

            return ExportMessage;
        }

        /// <summary>
        /// reload message CSV
        /// </summary>
        /// <param name="IniReload">ini reload Y/N</param>
        /// <returns>true: loaded, false: failed</returns>
        public bool ReloadMessageCSV(bool IniReload)
        {
            String targetFilePath = "";
            Microsoft.VisualBasic.FileIO.TextFieldParser parser = null;
            
            try
            {
                // 排他する
                lock (MessageTable.SyncRoot)
                {
                    //clear dictionary
                    this.msgHash.Clear();

                    //reload ini
                    if (IniReload == true)
                    {
                        // If the INI reload fails, the table stays empty because it was cleared
                        // above.
                        if (IniManager.GetInstance().ReloadIni() == false)
                        {
                            return false;
                        }

                        // Only the configured-language slot is refreshed; the current-culture and
                        // "en" entries keep the values set at construction.
                        this.SearchCultureList[0] = 
                            IniManager.GetInstance().LanguageToCulture.TwoLetterISOLanguageName;
                    }

                    //open csv file
                    foreach (string TargetCulture in this.SearchCultureList)
					{
						targetFilePath = Path.Combine(Path.GetDirectoryName
																(Assembly.GetEntryAssembly().Location),
													  String.Format (MESSAGE_FILE, TargetCulture));
                        // The first existing file wins and later ones are not merged, so an ID
                        // missing from it is not taken from the "en" file.
                        if (File.Exists(targetFilePath) == true)
                        {
                            parser = new Microsoft.VisualBasic.FileIO.TextFieldParser
											(targetFilePath,
											 Encoding.GetEncoding(MessageTable.DefaultEncoding));

                            parser.TextFieldType =Microsoft.VisualBasic.FileIO.FieldType.Delimited;
                            parser.Delimiters = new string[] { "," };
                            // Lines starting with "//" or "*" are skipped, and quoted fields may
                            // contain commas.
                            parser.CommentTokens = new string[] { "//", "*" };
                            parser.HasFieldsEnclosedInQuotes = true;
                            parser.TrimWhiteSpace = false;
							Utility.DbgLog("Find a resource file:{0}", targetFilePath);
                            break;
                        }
                    }

                    // No file exists for any of the three cultures.
                    if (parser == null)
                    {
                        return false;
                    }

                    while (!(parser.EndOfData))
                    {
                        string[] fields = parser.ReadFields();

                        // A row needs at least an ID and a text. A third column is allowed and
                        // ignored, and shorter rows are skipped.
                        if (fields.Length >= 2) // Tag, Msg, (Lang as optional)
                        {
                            // Hashtable.Add throws on a duplicate key, so removing first lets a
                            // later row with the same ID replace an earlier one.
                            this.msgHash.Remove(fields[0]);
                            this.msgHash.Add(fields[0], fields[1]);
                        }
                    }
                    Utility.DbgLog("Resource file include end. (count:{0})", msgHash.Count);
                }
            }
            catch (Exception ex)
            {
                //write log
                Utility.ErrLogL("Exception at resource load:{0}",
                    ex.Message.Replace('\n',' '));

                // A read error returns false, and the table keeps only the rows read before the
                // error.
                return false;
            }
            finally
            {
                // The parser is closed on success and when reading throws.
                if (parser != null) parser.Close();
            }

            return true;
        }

        /// <summary>
        /// for UnitTest function
        /// </summary>
        /// <returns>true or false</returns>
        public bool ForUnitTestFunction(string id)
		{
			// True only when the table is loaded and holds a value for the ID.
			if ((this.msgHash.Count == 0) ||
				(this.msgHash[id] == null))
			   return false;
			else
			   return true;
		}
        #endregion
    }
}
