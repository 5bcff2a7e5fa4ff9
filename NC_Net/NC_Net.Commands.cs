/*
 * Runs the service's text commands: dumping WMI class instances as attribute="value" text,
 * replaying command files through the command parser, counting event-log entries that pass source,
 * type, age, ID and regex filters, and listing, copying, deleting or printing files in the command
 * folder. It also sends passive host checks, through an external send_nsca process, the embedded
 * Nsca_send, or both, in a loop driven by hostcheck settings. Event-log writes go through
 * printlog, which hands each message to an Eventprint on a new thread so callers never block.
 * Timeoutsocket is a watchdog that aborts the shared worker thread th when a client runs past
 * client_timeout.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.Globalization;
using System.ServiceProcess;
using System.IO;
using System.Management;
using System.Threading;
using System.Text.RegularExpressions;

namespace NC_Net
{
	public partial class NC_Net : System.ServiceProcess.ServiceBase
	{

		/// <summary>
		/// When set, Timeoutsocket logs each timer start.
		/// </summary>
		public static bool test2=false;
		/// <summary>
		/// Shared connection counter; a Timeoutsocket aborts th only if this still equals the id it
		/// was given.
		/// </summary>
		public static int socketcount=0;
		/// <summary>
		/// Client watchdog delay in milliseconds; zero or less turns the watchdog off.
		/// </summary>
		public static int client_timeout =20000 ;
		public static int socket_timeout =2000 ;
		/// <summary>
		/// Maximum characters, and bytes of binary data, that Eventprint writes per event-log
		/// entry.
		/// </summary>
		private static int evntlog_input_trim = 1000 ;

		/// <summary>
		/// Input is "label,Class,outName1,Prop1,outName2,Prop2,...". For example
		/// "x,Win32_OperatingSystem,Ver,Version" gives split length 4, n_pairs 1, and prints one
		/// block per instance such as x: Ver="...". With only two fields, every property is dumped
		/// by wmicat_all_new.
		/// </summary>
		private string wmicat_new( int type, string input_args)
		{
			string output="";
			string wmispace=null ;
			string wmiclass=null ;
			int n_pairs=0 ;
			ArrayList attributelist;
			ArrayList valuelist;

			try
			{
				
				wmispace=null ;
				wmiclass=null ;
				n_pairs=0 ;
				attributelist = new ArrayList();
				valuelist = new ArrayList();
	
				String[] split;
				// An odd field count is refused because names and properties must pair up.
				split = input_args.Split(new Char [] {','});
				if (split == null) {return "ERROR: no input arguments";}
				if (split.Length % 2 != 0 ) { return "ERROR: expecting a paired list of Attributes";}
				if (split.Length == 2 ) { 
					return wmicat_all_new(type, input_args);
				}
				try
				{
					// Length 6 gives n_pairs 2, so the loop reads pairs at indexes 2-3 and 4-5.
					n_pairs = split.Length/2 -1 ;
					wmispace = split[0];
					wmiclass = split[1];
					for (int i=2 ;i<= n_pairs *2; i+=2)
					{
						attributelist.Add(split[i]);
						valuelist.Add(split[i+1]);
					}
				}
				catch( Exception Ex)
				{
					printlog("Exception -While processing arquments. :\n" + Ex.Message.Trim()+"\n" + input_args + "\n",
						EventLogEntryType.Error, 29004);
				}

				try
				{
					// The query always runs in root\cimv2; the first field is only the prefix
					// written before each instance.
					string scopename = "cimv2";
					ManagementObjectSearcher searcher = new ManagementObjectSearcher(
						new ManagementScope(new ManagementPath(@"root\"+scopename)),
						new WqlObjectQuery("SELECT * FROM " + wmiclass),
						null  );
	
					// Each instance adds its own "label:" block with no separator, so several
					// instances run together on one line.
					foreach (ManagementObject obj in searcher.Get())
					{
						output = output + wmispace + ":";
						for (int i=0 ;i< attributelist.Count; i++)
						{
							if (obj !=null)
							{
								output = output + " " +attributelist[i] + "=\"";
								try
								{
									// valuelist holds the WMI property name that is read, and
									// attributelist holds the name printed in its place.
									object tmpo = obj.GetPropertyValue(valuelist[i].ToString());
									if (tmpo != null)
									{
										if (tmpo.GetType().IsArray)
										{
											try{
												// Arrays are flattened by splitarrayob; if that
												// throws, the array's type name from ToString is
												// printed instead.
												output += splitarrayob( (Array) tmpo);
											}
											catch
											{
												output +=  tmpo.ToString ();
											}
										}
										else
										{
											try{
												output += tmpo.ToString ();
											}
											catch
											{
												output +="error_value_on:ToString";
											}
										}
									}
								}
								catch (Exception ex)
								{
									// A failed property read leaves an empty value unless
									// error_value_on is set, in which case the message goes inside
									// the quotes; finally still closes the quote.
									if (error_value_on )output += "ERROR:" + ex.Message.Trim();
								}
								finally
								{
									output += "\"";
								}
							}
						}
					}
					// No instances and no text means the class returned nothing.
					if (output.Length == 0 ) { output= "ERROR: Could not enumerate Process";}
				}
				catch(Exception e)
				{
					try
					{
						printlog("Exception -Error during WMICAT_NEW. :\n" + e.Message.Trim()+"\n" + input_args + "\n" + output ,
							EventLogEntryType.Error, 29001);
					} catch {}
					output += "ERROR:" + e.Message.Trim()  ;
				}
			}
			catch (Exception e)
			{
				printlog	("Exception -Error during WMICAT_NEW. :\n"
					+ e.Message.Trim()+"\n"
					+ input_args + "\n",
					EventLogEntryType.Error, 29002);
			}
			return output ;
		}


		/// <summary>
		/// Dumps every property of every instance of split[1] from root\cimv2, each as Name="value"
		/// after a split[0] prefix. Null non-array values print as empty quotes.
		/// </summary>
		private string wmicat_all_new( int type, string input_args)
		{
			string output="";
			string wmispace=null ;
			string wmiclass=null ;
			String[] split = input_args.Split(new Char [] {','});
			if (split == null) {return "ERROR: no input arguments";}
			if (split.Length % 2 != 0 ) { return "ERROR: expecting a paired list of Attributes";}
			
			wmispace = split[0];
			wmiclass = split[1];
			try
			{
				string scopename = "cimv2";
				ManagementObjectSearcher searcher = new ManagementObjectSearcher(
					new ManagementScope(new ManagementPath(@"root\"+scopename)),
					new WqlObjectQuery("SELECT * FROM " + wmiclass),
					null  );
	
				foreach (ManagementObject obj in searcher.Get())
				{
					output = output + wmispace + ":";
					foreach (PropertyData prop in obj.Properties)
					{
						try{
							output = output + " " + prop.Name + "=\"" ;
							try
							{
								if (prop.IsArray)
								{
									output += splitarrayob((Array) prop.Value);
								}
								else if (prop.Value != null)
								{
									output +=  prop.Value.ToString ();
								}
							}
							catch( System.Exception ex)
							{
								if (error_value_on )output += "ERROR:" + ex.Message.Trim();
							}
							finally
							{
								output += "\"";
							}
						}catch{}
					}
				}
				if (output.Length == 0 ) { output= "ERROR: Could not enumerate Process";}
			}
			catch(Exception e)
			{
				printlog	("Exception -Error during WMICAT_NEW. :\n"
					+ e.Message.Trim()+"\n"
					+ input_args + "\n"
					+ output ,
					EventLogEntryType.Error, 29003);
				output += "ERROR:" + e.Message.Trim();
			}
			return output ;
		}

		/// <summary>
		/// Runs each non-blank line that does not start with '#' from a file in commandpath as a
		/// command, through parse_command2 and then myconnect, and concatenates the outputs with no
		/// separator. Lines whose output begins with "ERROR" are dropped from the result and only
		/// logged when verbose_logging is on.
		/// </summary>
		public string run_cmd_file(string string_file)
		{
			string ret = "";
			string og_file = string_file ;
			try
			{
				// Names with ".." are refused so the path stays inside commandpath.
				if (string_file.IndexOf("..") >=0)
				{
					return "ERROR file names cannot contain ..";
				}
				string_file = commandpath + string_file.Trim();
				if (File.Exists(string_file) )
				{
					FileStream f = new FileStream(string_file, FileMode.Open, FileAccess.Read);
					TextReader tr = new StreamReader(f);
					string line = null;
					while ( (line = tr.ReadLine() )!= null )
					{
						if (line.Trim().Length > 0)
						{
							if (line[0] != '#')
							{
								string ret2 = myconnect (parse_command2(line));
								if ( !ret2.StartsWith("ERROR"))
								{
									ret += ret2 ;
								}else if (verbose_logging )
								{
									string strlog = "Error encountered while processing command file";
									strlog += "\n\nCommand File:" +og_file;
									strlog += "\nCommand:" + line;
									strlog += "\nOutput:" + ret2;
									printlog(strlog , EventLogEntryType.Information, 1);
								}
							}
						}
					}
					tr.Close();
					f.Close();
				}
				else
				{
					ret += "ERROR: file not found." ;
				}
			}
			catch(Exception e)
			{
				// After an exception, the log gets the message and the caller gets whatever output
				// had gathered so far.
				printlog("Exception -Error during RUNCOMMAND:-" + e.Message.Trim(),EventLogEntryType.Error, 30001) ;
			}
			return ret ;
		}

		/// <summary>
		/// Returns the low 16 bits of InstanceId as text, e.g. 0x80010005 gives "5"; on any error
		/// it returns "".
		/// </summary>
		private string evententry(string log, EventLogEntry ev)
		{
			string output="";
			try
			{
				output = (ev.InstanceId & 0xffff).ToString();
			}
			catch
			{
			}
			return output ;
		}

		/// <summary>
		/// Input is '^'-separated: logs, types, minutes, sources, event IDs, then regexes. The
		/// regex part is rejoined with '^' so patterns may contain it. The result looks like
		/// "2&amp;2 Events found, EventID: 7,9".
		/// </summary>
		private string eventlog_new( string input)
		{
			string ret = "";
			string wdata = "";
			string[] splitr = input.Split(new char[] {'^'});
			// Fewer than six fields cannot fill all filters, so the call is refused before any log
			// is opened.
			if ( splitr.Length <6) return "ERROR: Argument mismatch";
			try{

				ArrayList evlogs = new ArrayList();
				ArrayList evtypes = new ArrayList();
				int mtime = 0;
				ArrayList mstrings = new ArrayList();
				ArrayList regex = new ArrayList();
				ArrayList singenum = new ArrayList();
				ArrayList enumfrom = new ArrayList();
				ArrayList enumto = new ArrayList();

				string[] eventlogs = splitr[0].Split (new char[] {','});
				foreach (string eventlog in eventlogs)
				{
					if (EventLog.Exists(eventlog.ToLower() )==true)
					{
						evlogs.Add(new EventLog(eventlog.ToLower()) );
					}
				}
				// If no named log exists, every log on the machine is scanned.
				if (evlogs.Count == 0 )
				{
					foreach (EventLog log in EventLog.GetEventLogs())
					{
						evlogs.Add(log) ;
					}
				}

				string[] type = splitr[1].Split ( new char[] { ','});
				foreach (string t in type)
				{
					if ( EventLogEntryType.Error.ToString().ToLower().Equals(t.ToLower() ) == true)
					{
						evtypes.Add (EventLogEntryType.Error) ;
					}
					else if ( EventLogEntryType.Warning.ToString().ToLower().Equals( t.ToLower() ) == true)
					{
						evtypes.Add (EventLogEntryType.Warning);
					}
					else if (  EventLogEntryType.Information.ToString().ToLower().Equals( t.ToLower() ) == true)
					{
						evtypes.Add( EventLogEntryType.Information);
					}
					else if ( EventLogEntryType.SuccessAudit.ToString().ToLower().Equals( t.ToLower() ) == true)
					{
						evtypes.Add(EventLogEntryType.SuccessAudit);
					}
					else if (EventLogEntryType.FailureAudit.ToString().ToLower().Equals( t.ToLower ()) == true)
					{
						evtypes.Add(EventLogEntryType.FailureAudit);
					}
				}
				// No recognised type name means all five entry types pass.
				if (evtypes.Count == 0 )
				{
					evtypes.Add(EventLogEntryType.Error);
					evtypes.Add(EventLogEntryType.Warning);
					evtypes.Add (EventLogEntryType.Information);
					evtypes.Add(EventLogEntryType.FailureAudit);
					evtypes.Add(EventLogEntryType.SuccessAudit);
				}
				double s_value ;
				// A non-integer or negative minutes value becomes 0, which comparetime treats as
				// no age limit.
				if ( double.TryParse( splitr[2], NumberStyles.Integer,
					NumberFormatInfo.CurrentInfo,
					out s_value)){
					mtime = Convert.ToInt32( splitr[2]);}
				else
				{mtime=0;}
				if (mtime < 0 ) mtime = 0 ;
				string[] srs = splitr[3].Split(new char [] {','});
				foreach (string mstr in srs)
				{
					// Empty names and "any" are skipped; an empty source list lets every source
					// through.
					if (!mstr.Equals("") && !mstr.ToLower().Equals("any"))
						mstrings.Add(mstr.ToLower());
				}
				string ttemp  = splitr[5];
				for (int i = 6; i < splitr.Length; i++)
				{
					ttemp += "^" +splitr[i];
				}
				srs = ttemp.Split(new char [] {','});

				foreach (string regstr in srs)
				{
					if (!regstr.Equals(""))
					{
						try
						{
							// Patterns use the options set by getregexoptions; invalid patterns
							// are silently dropped.
							regex.Add(new Regex( regstr, rxo) );
						} catch {}
					}
				}
				// IDs like "5,10-20" give single 5 and range 10..20; a piece whose parts are not
				// integers is ignored.
				string[] splitr5 = splitr[4].Split ( new char[] {','});
				foreach (string spltr5 in splitr5)
				{
					string[] fromto = spltr5.Split (new char[] {'-'});
					if (fromto.Length > 1)
					{
						if ( double.TryParse( fromto[0], NumberStyles.Integer,
							NumberFormatInfo.CurrentInfo,
							out s_value) == true 
							&& double.TryParse( fromto[1], NumberStyles.Integer,
							NumberFormatInfo.CurrentInfo,
							out s_value) == true)
						{
							enumfrom.Add(Convert.ToInt32(fromto[0]));
							enumto.Add(Convert.ToInt32(fromto[1]) );
						}
					}
					else if ( double.TryParse( fromto[0], NumberStyles.Integer,
						NumberFormatInfo.CurrentInfo,
						out s_value) == true)
					{
						singenum.Add(Convert.ToInt32( fromto[0]));
					}
				}
				int count = 0;
				bool add;
				foreach (EventLog ev in evlogs)
				{
					EventLogEntryCollection entries = ev.Entries;
					// Entries are walked newest first, and the scan of a log stops at the first
					// entry older than the time window.
					for (int i = entries.Count -1; i >= 0; i--)
					{
						if (comparetime(mtime , entries[i].TimeWritten)== false ) break ; 
						add = false;
						if (mstrings.Count == 0 || mstrings.Contains(entries[i].Source.ToLower())== true)
						{
							if (evtypes.Contains (entries[i].EntryType) == true)
							{
								int stemp = (Int32)(entries[i].InstanceId & 0xffff);
								// With no singles and no ranges every ID passes; otherwise an ID
								// must be a listed single or fall inside an inclusive range.
								if ( singenum.Count == 0 ) 
								{
									if (enumfrom.Count == 0)
									{
										add =true ;
									}
								}
								else if(singenum.Contains(stemp) == true) add=true;
								if (add == false)
								{
									for (int i2 = 0; i2 < enumfrom.Count;i2++)
									{
										if (stemp >= (int) enumfrom[i2] && stemp <= (int) enumto[i2])
										{
											add=true;
											break;
										}
									}
								}
								if (add == true )
								{
									add = false;
									// When regexes exist, the message must match at least one of
									// them.
									if (regex.Count == 0 ) 
									{
										add=true;
									}
									else
									{
										foreach (Regex ex in regex)
										{
											if (ex.IsMatch(entries[i].Message) == true)
											{
												add = true;
												break;
											}
										}
									}
									if (add == true)
									{
										count +=1;
										wdata += evententry(ev.LogDisplayName, entries[i]) + ",";
									}
								}
							}
						}
					}
				}
				// The count appears twice, joined by '&', ahead of the comma list of matched IDs.
				ret += count.ToString() + "&"+ count.ToString() ;
				ret += " Events found, EventID: " + wdata.Trim(new char[] {','});
			}
			catch(Exception e)
			{
					printlog	("Exception -Error during Event_Log_new. :\n"
					+ e.Message + "\n"
					+ ret  + wdata,
					EventLogEntryType.Error, 34001);
			}
			return ret;
		}

		/// <summary>
		/// True when duration is 0, or when the entry was written no more than duration minutes
		/// ago. For example, 60 minutes and an entry 30 minutes old gives true; an overflow in
		/// AddMinutes gives false.
		/// </summary>
		bool comparetime( int duration, DateTime time2)
		{
			try
			{
				if (duration == 0 ) return true;
				if (DateTime.Now.CompareTo(time2.AddMinutes(duration))<= 0) return true;
			}
			catch{}
			return false;
		}
        /// <summary>
        /// Resets rxo, then ORs in each comma-separated RegexOptions name, matched
        /// case-insensitively, e.g. "IgnoreCase,Multiline"; unknown names are ignored. eventlog_new
        /// reads rxo when it builds its patterns.
        /// </summary>
        void getregexoptions(string input)
        {
            rxo = RegexOptions.None;
            string[] options = input.Split(',');
            foreach (string s in options)
            {
                if (RegexOptions.Compiled.ToString().ToLower().Equals(s.ToLower()))
                {
                    rxo = rxo | RegexOptions.Compiled;
                }
                if (RegexOptions.CultureInvariant.ToString().ToLower().Equals(s.ToLower()))
                {
                    rxo = rxo | RegexOptions.CultureInvariant;
                }
                if (RegexOptions.ECMAScript.ToString().ToLower().Equals(s.ToLower()))
                {
                    rxo = rxo | RegexOptions.ECMAScript;
                }
                if (RegexOptions.ExplicitCapture.ToString().ToLower().Equals(s.ToLower()))
                {
                    rxo = rxo | RegexOptions.ExplicitCapture;
                }
                if (RegexOptions.IgnoreCase.ToString().ToLower().Equals(s.ToLower()))
                {
                    rxo = rxo | RegexOptions.IgnoreCase;
                }
                if (RegexOptions.IgnorePatternWhitespace.ToString().ToLower().Equals(s.ToLower()))
                {
                    rxo = rxo | RegexOptions.IgnorePatternWhitespace;
                }
                if (RegexOptions.Multiline.ToString().ToLower().Equals(s.ToLower()))
                {
                    rxo = rxo | RegexOptions.Multiline;
                }
                if (RegexOptions.None.ToString().ToLower().Equals(s.ToLower()))
                {
                    rxo = rxo | RegexOptions.None;
                }
                if (RegexOptions.RightToLeft.ToString().ToLower().Equals(s.ToLower()))
                {
                    rxo = rxo | RegexOptions.RightToLeft;
                }
                if (RegexOptions.Singleline.ToString().ToLower().Equals(s.ToLower()))
                {
                    rxo = rxo | RegexOptions.Singleline;
                }
            }
        }


		/// <summary>
		/// Lists top-level file names in commandpath joined by ", "; the last comma is cut off, so
		/// "a.cmd, b.cmd, " becomes "a.cmd, b.cmd".
		/// </summary>
		private string command_file_enum()
		{
		try{
			string retstr = "";
		
			DirectoryInfo dirinfo;
			try
			{
				dirinfo = new DirectoryInfo( commandpath);
			}
			catch (Exception e)
			{
				printlog("COMMAND_ENUM failed:\nError: "+e.Message.Trim(), 
							EventLogEntryType.Warning, 36001);
				return "Error with Command folder.";
			}
			FileInfo[] scripts = dirinfo.GetFiles();
			if (scripts == null || scripts.Length <= 0) {return  "Folder is empty.";}

			foreach( FileInfo fi in scripts)
			{
				retstr += fi.Name + ", " ;
			}
			retstr = retstr.Remove ( retstr.LastIndexOf(','));
			if ( retstr.Length == 0 ) { return "ERROR: No Scripts Exist"; }
			return retstr; 
		}
		catch( Exception e)
		{
			printlog("Exception occured during command_file_enum command: \nError: "+e.Message.Trim() , 
							EventLogEntryType.Error, 36001);
			return "ERROR during command_file_enum";
		}
		}

		/// <summary>
		/// Copies within commandpath, refusing ".." in either name and never overwriting; the
		/// destination is checked before the source.
		/// </summary>
		private string command_file_copy(string source, string dest)
		{
		try
		{
			if (source.IndexOf("..") >=0 || dest.IndexOf("..") >= 0 )
			{
				return "ERROR file names cannot contain ..";
			}
			if (File.Exists(commandpath + dest))
			{
				return "ERROR " + dest + " already exists";
			}
			if (File.Exists(commandpath + source))
			{

				File.Copy(commandpath + source, commandpath + dest);
			}
			else
			{
				return "ERROR " + source + " does not exist" ;
			}
			return source + " copied to " + dest ;
		}
		catch( Exception e)
		{
			printlog("Exception occured during COPYCOMMANDFILE command: \nError: "+e.Message.Trim() , 
				EventLogEntryType.Error, 36002);
			return "ERROR during script copy";
		}
		}

		/// <summary>
		/// Deletes a file in commandpath after the same ".." and existence checks.
		/// </summary>
		private string command_file_del(string source)
		{
		try
		{
			if (source.IndexOf("..") >=0)
			{
				return "ERROR file names cannot contain ..";
			}

			if (File.Exists(commandpath + source))
			{
				File.Delete(commandpath + source);
			}
			else
			{
				return "ERROR " + source + " does not exist" ;
			}
			return source + " Deleted";
		}
		catch( Exception e)
		{
			printlog("Exception occured during DEL_Command_FIle command: \nError: "+e.Message.Trim() , 
				EventLogEntryType.Error, 36003);
			return "ERROR during script delete";
		}

		}

		/// <summary>
		/// Returns the whole file text, which can be larger than the cap that applies to log
		/// entries.
		/// </summary>
		private string command_file_print(string source)
		{
		try
		{
			if (source.IndexOf("..") >=0)
			{
				return "ERROR file names cannot contain ..";
			}
			if (!File.Exists(commandpath + source))
			{
				return "ERROR " + source + " does not exist";
			}
			return File.ReadAllText(commandpath + source);
		}
		catch( Exception e)
		{
					printlog("Exception occured during command_file_print command: \nError: "+e.Message.Trim() , 
				EventLogEntryType.Error, 36004);
			return "ERROR during Print Command file";
		}
		}

		/// <summary>
		/// Writes an entry with binary data on a new thread; the category argument is not used.
		/// </summary>
		private void printlog(string str, EventLogEntryType typ, int id, int cat, byte[] b)
		{
			Eventprint print = new Eventprint(evntlog_input_trim,myLog,str,typ,id,b);
			new Thread(new ThreadStart(print.ThreadProc)).Start() ;
		}

		/// <summary>
		/// Starts a new thread for each message so the caller returns at once; as with any separate
		/// threads, entries may reach the log out of call order.
		/// </summary>
		public static void printlog(string str, EventLogEntryType typ, int id)
		{
			Eventprint print = new Eventprint(evntlog_input_trim,myLog,str,typ,id);
			new Thread(new ThreadStart(print.ThreadProc)).Start() ;
		}

		/// <summary>
		/// Drops the category and logs the text without binary data.
		/// </summary>
		private void printlog(string str, EventLogEntryType typ, int id, int cat)
		{
			printlog(  str,  typ,  id);
		}

////Get Passive Host Name

		private string get_passivename()
		{
			// Asks ck_wmi3 for the Name property of Win32_ComputerSystem in the Cimv2 namespace;
			// slots 0 and 1 hold "x".
			string[] input_args = new string[5];
			input_args[0]="x";
			input_args[1]="x";
			input_args[2]="Cimv2";
			input_args[3]="Name";
			input_args[4]="Win32_ComputerSystem";
			return ck_wmi3(input_args);
		}

		/// <summary>
		/// Sends "Host OK" with code 0 through each enabled path, external send_nsca and embedded
		/// NSCA. It returns true if any enabled path succeeded, and false when neither is enabled.
		/// </summary>
		private bool run_host_check()
		{
			bool passivecheck = true ;
			bool externalcheck = true ;

			if (hostcheckX)
			{
				try
				{
					Check_output co = new Check_output(hostcheck_hostidX , "Host OK", 0);
					if (!File.Exists( hostcheck_appX + "send_nsca.exe" ) )
					{
						externalcheck= false ;
						throw( new System.Exception("send_nsca.exe not found for Host check")) ;
					}
					if (!File.Exists( hostcheck_appX + "send_nsca.cfg" ))
					{
						externalcheck= false ;
						throw( new System.Exception("send_nsca.cfg not found For Host check"));
					}
					System.Diagnostics.Process h2cmdp = new Process();
					h2cmdp.StartInfo.FileName = hostcheck_appX + "send_nsca.exe";
					h2cmdp.StartInfo.WorkingDirectory = hostcheck_appX;
					// Quotes are stripped from the host value so it stays a single quoted
					// argument.
					h2cmdp.StartInfo.Arguments = " -H \"" + (hostcheck_ipX ?? "").Replace("\"", "") + "\"" +
						" -to " + hostcheck_timeoutX +
						" -p " + hostcheck_portX +
						" -c send_nsca.cfg";
					h2cmdp.StartInfo.UseShellExecute = false;
					h2cmdp.StartInfo.RedirectStandardInput=true ;
					h2cmdp.StartInfo.RedirectStandardOutput = true;
					h2cmdp.Start();
					StreamWriter h2w = h2cmdp.StandardInput ;
					StreamReader h2r = h2cmdp.StandardOutput ; 
					// One tab-separated line of host, code and output goes to stdin; closing stdin
					// ends the input so send_nsca can send and exit.
					h2w.WriteLine(co.host_name + "\t" + co.return_code + "\t" + co.plugin_output);
					h2w.Close();

					// Standard output is read to the end before WaitForExit so a full output pipe
					// cannot stall the child.
					String h2ret = h2r.ReadToEnd();
					h2cmdp.WaitForExit() ;
					if (h2cmdp.ExitCode != 0)
					{
						externalcheck= false ;
						printlog("External Hostcheck failed: \n Error MSG:" + h2ret,EventLogEntryType.Warning, 18002);
					}
					h2cmdp.Close();
				} catch(Exception h2ex)
				{
					printlog("External Hostcheck  failed: \n Error MSG:" + h2ex.Message.Trim(),EventLogEntryType.Warning, 18002);
				}
			}
			if (hostcheck)
			{
				try
				{
					ArrayList ncos = new ArrayList();
					Check_output co = new Check_output(hostcheck_hostid,"Host OK", 0);
					ncos.Add(co);
					// Nsca_send reports success through passivecheck.
					new Nsca_send(hostcheck_ip, hostcheck_port, hostcheck_enc, hostcheck_timeout, ncos, out passivecheck);
					if (passivecheck == false)
					{
						printlog("Embeded Hostcheck failed: \n",EventLogEntryType.Warning, 18002);
					}
				} catch (Exception nsca_h2)
				{
					printlog("embeded Hostcheck  failed: \n Error MSG:" + nsca_h2.Message.Trim(), 
						EventLogEntryType.Warning, 18002);
					testrun = true ;
				}
			}
			if (passivecheck == true && hostcheck == true) return true;
			if (externalcheck == true && hostcheckX ==true) return true;
			return false;
		}

		/// <summary>
		/// Loops for as long as hostcheck_alwayson stays set. Each pass sleeps hostcheck_interval
		/// minutes divided by hostcheck_interval_div, e.g. 5 and 2 give 150000 ms, then runs the
		/// service checks and the host check. Interrupting the thread ends the sleep early, so a
		/// cleared flag takes effect without waiting.
		/// </summary>
		public void run_passive_host()
		{
			try
			{
				while (true)
				{
					if ( !hostcheck_alwayson )break ;
					try{Thread.Sleep( ((hostcheck_interval * 1000 * 60)/hostcheck_interval_div));}
					catch (ThreadInterruptedException){
						if ( hostcheck_alwayson== false)break ;
					}
					if ( hostcheck_alwayson == false) break ;
					run_service_checks();
					if (run_host_check () == true ) continue ;
				}
			} catch {};
			printlog("Passive Host Checks stopped", EventLogEntryType.Information, 18005);

		}
	}


		/// <summary>
		/// Watchdog for one client connection; ThreadProc is meant to run on its own thread.
		/// </summary>
		public class Timeoutsocket
		{
			int socketID;

			public Timeoutsocket(int id)
			{
				socketID  = id;
			}
			public  void ThreadProc()
			{
				try
				{
					if (NC_Net.client_timeout <= 0 ) return;

					if (NC_Net.test2)NC_Net.printlog("Start Timer:" + socketID ,EventLogEntryType.Information, 5);
					Thread.Sleep(NC_Net.client_timeout );
					// A newer connection changes socketcount, so only a timer whose id is still
					// current aborts th.
					if ( socketID == NC_Net.socketcount && NC_Net.th !=null)
					{
						NC_Net.printlog("Timer Elapsed:" + socketID + "\nCCID:" + NC_Net.socketcount,EventLogEntryType.Warning, 6);
						NC_Net.th.Abort();
					}
				}
				catch 
				{
				}
			}
		}

		/// <summary>
		/// Holds one pending event-log write so that ThreadProc can run it on a separate thread.
		/// </summary>
		public class Eventprint
		{
			private EventLog mylog;
			private string evnt_str ;
			private EventLogEntryType evnt_typ;
			private int evnt_id ;
			private byte[] evnt_byte;
			private int evnt_trim = 1000 ;

			public Eventprint( int trim, EventLog log, string str, EventLogEntryType typ, int id, byte[] b)
			{
				mylog = log;
				evnt_str = str;
				evnt_typ = typ;
				evnt_id = id;
				evnt_byte = b;
				evnt_trim = trim;
			}

			public Eventprint( int trim , EventLog log, string str, EventLogEntryType typ, int id)
			{
				mylog = log;
				evnt_str = str;
				evnt_typ = typ;
				evnt_id = id;
				evnt_byte = null;
				evnt_trim = trim;
			}

			public  void ThreadProc()
			{
				try
				{
					// Abort messages, such as those produced after the watchdog aborts th, are not
					// logged.
					if ( (evnt_str.IndexOf("Thread was being aborted") >=0 )) return ;
					// Text is cut to evnt_trim characters, except for entries with id 1004, which
					// are written in full.
					if ( evnt_str.Length> evnt_trim&& evnt_id != 1004 ) evnt_str = evnt_str.Remove( evnt_trim) ;
					if (evnt_byte == null)
					{
						mylog.WriteEntry(evnt_str, evnt_typ, evnt_id);
					}
					else
					{
						// Binary data is cut to its first evnt_trim bytes.
						if (evnt_byte.Length > evnt_trim)
						{
							byte[] tempbyte = new byte[evnt_trim];
							for (int i =0 ;i < evnt_trim; i++)
							{
								tempbyte[i] = evnt_byte[i] ;
							}
							evnt_byte = tempbyte ;
						}
						mylog.WriteEntry(evnt_str,evnt_typ,evnt_id, 0 , evnt_byte);
					}
				} catch{};
			}
		}
}
