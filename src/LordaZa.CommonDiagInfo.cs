/*
 * Maintains two semicolon-separated key=value records kept through psdr: a common diagnostics
 * record and a per-queue driver record. TryUpdateCommonDiagInfoFields reads the current
 * diagnostics string, rebuilds it entry by entry, appends any missing keys with defaults and
 * writes the result back. Run counters and trigger counters grow on each call, and the MEP, TSP,
 * DCP and SNG values come from the matching *Ftp fields. GetRQUpgradeDate reads the RQU value from
 * a named queue's record, and SetLastRQUpgradeTime stamps the current date into
 * rQueueFriendlyName's record.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Management;
using System.Timers;
using Hp.PrintScanDoctor;
using Hp.PrintScanDoctor.Issues;
using Hp.PrintScanDoctor.Issues.Utils;
using Hp.PrintScanDoctor.Shared.Utils;

namespace IXVEVO.PrinterHealthMonitor
{
	internal partial class LordaZa
	{
		/// <summary>
		/// Any exception, such as Convert.ToUInt32 failing on a non-numeric value, is logged, and
		/// nothing is written back for that call.
		/// </summary>
		private void TryUpdateCommonDiagInfoFields()
		{
			try
			{
				string currentCommonDiagInfo = psdr.GetCommonDiagInfo();
				string newCommonDiagInfo = "";
				uint trigger = 0;
				uint count = 0;
				// A field value of 2 becomes 0 whenever a new entry has to be created; for entries
				// already stored, 2 is handled separately below.
				uint mepTemp = (mepFtp == 2 ? 0U : mepFtp);
				uint tspTemp = (tspFtp == 2 ? 0U : tspFtp);
				uint dcpTemp = (dcpFtp == 2 ? 0U : dcpFtp);
				uint sngtTemp = (sngtFtp == 2 ? 0U : sngtFtp);

				// With no stored record, a full record is built from scratch. It has a run count
				// of 1, each trigger as 0 or 1, and a freshly generated UID.
				if (string.IsNullOrEmpty(currentCommonDiagInfo))
				{
					newCommonDiagInfo += "PMR=1;";
					newCommonDiagInfo += string.Format("{0}={1};", "PJT", (printJobTrigger ? 1 : 0));
					newCommonDiagInfo += string.Format("{0}={1};", "NCT", (nwConnectTrigger ? 1 : 0));
					newCommonDiagInfo += string.Format("{0}={1};", "PCT", (portChangeTrigger ? 1 : 0));
					newCommonDiagInfo += "DF1=0;";
					newCommonDiagInfo += "DF2=0;";
					newCommonDiagInfo += string.Format("{0}={1};", "MEP", mepTemp);
					newCommonDiagInfo += string.Format("{0}={1};", "DCP", dcpTemp);
					newCommonDiagInfo += string.Format("{0}={1};", "TSP", tspTemp);
					newCommonDiagInfo += string.Format("{0}={1};", "SNG", sngtTemp);
					newCommonDiagInfo += "PLV=" + CommonUtil.GetPsdrLibShortVersion() + ";";
					newCommonDiagInfo += "LTU=" + CommonUtil.GetFormattedDateMonthYearStringForNow() + ";";
					newCommonDiagInfo += "UID=" + System.Guid.NewGuid().ToString().Replace("-", "") + ";";
				}
				else
				{
					// The string is rebuilt from the recognised entries only. Any segment that
					// matches no key is dropped, including the empty one after the final ';'.
					// Matching uses Contains, so each segment goes to the first branch whose key
					// it includes.
					var adiArray = currentCommonDiagInfo.Split(';');

					foreach (var one in adiArray ?? Enumerable.Empty<string>())
					{
						if (one.Contains("PMR="))
						{
							// For example, "PMR=3" becomes "PMR=4". PMR grows by one on every
							// successful call.
							count = Convert.ToUInt32(one.Split('=')[1]) + 1;
							newCommonDiagInfo += string.Format("{0}={1};", "PMR", count);
						}
						else if (one.Contains("PJT="))
						{
							trigger = Convert.ToUInt32(one.Split('=')[1]);
							// A trigger counter goes up by one only if its flag is set this run,
							// so "PJT=2" becomes "PJT=3" when printJobTrigger is true.
							count = (printJobTrigger ? (trigger + 1) : trigger);
							newCommonDiagInfo += string.Format("{0}={1};", "PJT", count);
						}
						else if (one.Contains("NCT="))
						{
							trigger = Convert.ToUInt32(one.Split('=')[1]);
							count = (nwConnectTrigger ? (trigger + 1) : trigger);
							newCommonDiagInfo += string.Format("{0}={1};", "NCT", count);
						}
						else if (one.Contains("PCT="))
						{
							trigger = Convert.ToUInt32(one.Split('=')[1]);
							count = (portChangeTrigger ? (trigger + 1) : trigger);
							newCommonDiagInfo += string.Format("{0}={1};", "PCT", count);
						}
						else if (one.Contains("DF1=") || one.Contains("DF2=") || one.Contains("LTU=") || one.Contains("PSN=") || one.Contains("IQN=") || one.Contains("UID="))
						{
							// These entries are copied unchanged, so the UID, the dates and the
							// PSN and IQN values carry over from one run to the next.
							newCommonDiagInfo += one + ";";
						}
						else if (one.Contains("MEP="))
						{
							// A value other than 2 overwrites the stored entry. With 2, the entry
							// is reset to 0 unless the literal version string starts with
							// regPsdrLibVersion; in that case the stored entry is kept. TSP and
							// DCP follow the same pattern.
							if (mepFtp != 2)
							{
								newCommonDiagInfo += string.Format("{0}={1};", "MEP", mepFtp);
							}
							else if (!"12.4.0.1155".StartsWith(regPsdrLibVersion))
							{
								newCommonDiagInfo += string.Format("{0}={1};", "MEP", 0);
							}
							else
							{
								newCommonDiagInfo += one + ";";
							}
						}
						else if (one.Contains("TSP="))
						{
							if (tspFtp != 2)
							{
								newCommonDiagInfo += string.Format("{0}={1};", "TSP", tspFtp);
							}
							else if (!"12.4.0.1155".StartsWith(regPsdrLibVersion))
							{
								newCommonDiagInfo += string.Format("{0}={1};", "TSP", 0);
							}
							else
							{
								newCommonDiagInfo += one + ";";
							}
						}
						else if (one.Contains("SNG="))
						{
							// Unlike MEP, TSP and DCP, SNG has no version check, so a value of 2
							// always keeps the stored entry.
							if (sngtFtp != 2)
							{
								newCommonDiagInfo += string.Format("{0}={1};", "SNG", sngtFtp);
							}
							else
							{
								newCommonDiagInfo += one + ";";
							}
						}
						else if (one.Contains("DCP="))
						{
							if (dcpFtp != 2)
							{
								newCommonDiagInfo += string.Format("{0}={1};", "DCP", dcpFtp);
							}
							else if (!"12.4.0.1155".StartsWith(regPsdrLibVersion))
							{
								newCommonDiagInfo += string.Format("{0}={1};", "DCP", 0);
							}
							else
							{
								newCommonDiagInfo += one + ";";
							}
						}
						else if (one.Contains("PLV="))
						{
							// PLV is rewritten with the current library short version under the
							// same version test that the MEP, TSP and DCP entries use.
							if (!"12.4.0.1155".StartsWith(regPsdrLibVersion))
							{
								newCommonDiagInfo += "PLV=" + CommonUtil.GetPsdrLibShortVersion() + ";";
							}
							else
							{
								newCommonDiagInfo += one + ";";
							}
						}
					}
				}

				// These checks fill in every key that the rebuild did not produce, so the written
				// record always has the full key set. PSN is added only here, with a default of 1.
				if (!newCommonDiagInfo.Contains("UID="))
				{
					newCommonDiagInfo += "UID=" + System.Guid.NewGuid().ToString().Replace("-", "") + ";";
				}
				if (!newCommonDiagInfo.Contains("PMR="))
				{
					newCommonDiagInfo += "PMR=1;";
				}
				if (!newCommonDiagInfo.Contains("PJT="))
				{
					newCommonDiagInfo += string.Format("{0}={1};", "PJT", (printJobTrigger ? 1 : 0));
				}
				if (!newCommonDiagInfo.Contains("NCT="))
				{
					newCommonDiagInfo += string.Format("{0}={1};", "NCT", (nwConnectTrigger ? 1 : 0));
				}
				if (!newCommonDiagInfo.Contains("PCT="))
				{
					newCommonDiagInfo += string.Format("{0}={1};", "PCT", (portChangeTrigger ? 1 : 0));
				}
				if (!newCommonDiagInfo.Contains("MEP="))
				{
					newCommonDiagInfo += string.Format("{0}={1};", "MEP", mepTemp);
				}
				if (!newCommonDiagInfo.Contains("TSP="))
				{
					newCommonDiagInfo += string.Format("{0}={1};", "TSP", tspTemp);
				}
				if (!newCommonDiagInfo.Contains("SNG="))
				{
					newCommonDiagInfo += string.Format("{0}={1};", "SNG", sngtTemp);
				}
				if (!newCommonDiagInfo.Contains("DCP="))
				{
					newCommonDiagInfo += string.Format("{0}={1};", "DCP", dcpTemp);
				}
				if (!newCommonDiagInfo.Contains("PLV="))
				{
					newCommonDiagInfo += "PLV=" + CommonUtil.GetPsdrLibShortVersion() + ";";
				}
				if (!newCommonDiagInfo.Contains("PSN="))
				{
					newCommonDiagInfo += "PSN=1;";
				}

				LoggerUtil.LogInfo("currentCommonDiagInfo = " + currentCommonDiagInfo);
				LoggerUtil.LogInfo("newCommonDiagInfo     = " + newCommonDiagInfo);
				// Both strings are logged before the write so that a change can be compared later.
				psdr.SetCommonDiagInfo(newCommonDiagInfo);
			}
			catch (Exception e)
			{
				LoggerUtil.LogException(e, "");
			}
		}

		/// <summary>
		/// Returns the text after the first '=' of the first segment containing "RQU=", or an empty
		/// string if there is none or parsing throws.
		/// </summary>
		private string GetRQUpgradeDate(string rqFriendlyName)
		{
			LoggerUtil.LogEntry("#");

			string dsDriverRQInfo = psdr.GetDsDriverRQInfo(rqFriendlyName);
			string lastRQUpgradeDate = string.Empty;

			try
			{
				var splitItem = dsDriverRQInfo.Split(';');

				foreach (var one in splitItem ?? Enumerable.Empty<string>())
				{
					if(one.Contains("RQU="))
					{
						lastRQUpgradeDate = one.Split('=')[1];
						break;
					}
				}
			}
			catch (Exception e)
			{
				LoggerUtil.LogException(e, "");
			}

			LoggerUtil.LogExit("lastRQUpgradeDate : " + lastRQUpgradeDate);

			return lastRQUpgradeDate;
		}

		private void SetLastRQUpgradeTime()
		{
			LoggerUtil.LogEntry();

			// The record is split before the try block, so a failure here is not caught by this
			// method.
			string dsDriverRQInfo = psdr.GetDsDriverRQInfo(rQueueFriendlyName);
			string[] dsDriverRQInfoArray = dsDriverRQInfo.Split(';');
			bool found = false;

			try
			{
				foreach (var one in dsDriverRQInfoArray ?? Enumerable.Empty<string>())
				{
					if (one.Contains("RQU="))
					{
						// The old entry is rebuilt with its trailing ';' and then replaced as a
						// string, so the rest of the record keeps its order. Every identical
						// occurrence is replaced.
						string oldString = "RQU=" + one.Split('=')[1] + ";";
						string newString = "RQU=" + CommonUtil.GetFormattedDateMonthYearStringForNow() + ";";
						dsDriverRQInfo = dsDriverRQInfo.Replace(oldString, newString);
						found = true;
						break;
					}
				}

				if (!found)
				{
					// If no RQU entry exists, one with today's date is appended to the end of the
					// record.
					dsDriverRQInfo += "RQU=" + CommonUtil.GetFormattedDateMonthYearStringForNow() + ";";
				}

				LoggerUtil.LogInfoWithContext2("rqDsDrvInfo=" + dsDriverRQInfo);

				psdr.SetDsDriverRQInfo(rQueueFriendlyName, dsDriverRQInfo);
			}
			catch (Exception e)
			{
				LoggerUtil.LogException(e, "");
			}

			LoggerUtil.LogExit();
		}
	}
}
