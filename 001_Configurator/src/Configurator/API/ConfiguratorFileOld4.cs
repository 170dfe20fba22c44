	/*
	 * Reads an older line-based text format. Header lines carry key=value pairs such as the device
	 * type and serial number, and bracketed sections list tag assignments for each channel. Each
	 * public method rereads the whole file through readLines, which decodes it with the system
	 * default encoding.
	 */
	using System;
using System.Collections.Generic;
using System.Text;
using System.Linq;


using Galsanor.Meters;
using Galsanor;
using System.IO;

namespace Configurator.API
{
		internal class ConfiguratorFileOld4
		{
			private string[] readLines(string fileName)
			{
				List<String> lines = new List<string>();

				using (StreamReader sr = new StreamReader(fileName, Encoding.Default))
				{
					while (!sr.EndOfStream)
						lines.Add(sr.ReadLine());
				}

				return lines.ToArray();
			}

			public Meter GetMeterFromFile(string name)
			{
				var typeStrs = readLines(name).Where(x => x.Contains("Прибор="));

				if (typeStrs.Count() != 0)
				{
					// Takes the first line holding the device key and strips the key. It prefixes
					// T, replaces the Cyrillic letters С, П, Т, Г and Е with Latin ones and
					// hyphens with underscores, then hands the result to Meter.FromTypeString.
					return Meter.FromTypeString("T" + typeStrs.First()
						.Replace("Прибор=", "")
						.Replace("С", "S")
						.Replace("П", "P")
						.Replace("Т", "T")
						.Replace("Г", "G")
						.Replace("Е", "E")
						.Replace("-", "_"));

				}
				else
				{
					throw new Exception("Не удалось определить прибор!");
				}
			}

			public string GetSerialNumberFromFile(string name)
			{
				var serialNumbers = readLines(name).Where(x => x.Contains("Серийный номер="));

				if (serialNumbers.Count() != 0)
				{
					return serialNumbers.First()
						.Replace("Серийный номер=", "");
				}
				else
				{
					throw new Exception("Не удалось определить серийный номер!");
				}
			}


			/// <summary>
			/// Drops blank lines, records the position of every bracketed header and appends the
			/// line count as a final border. Parsing starts at the second header, which skips the
			/// first section. Example: lines [Main], a key line, [Ch1] and "T1"=5* give borders 0,
			/// 2 and 4, so tag T1 on channel Ch1 gets value 5 and oper true.
			/// </summary>
			public (string[] values, bool[] opers) ReadDoc(Tag[] tags, String name)
			{
				var lines = readLines(name).Where(x => !String.IsNullOrEmpty(x)).ToList();
				var groupBorder = lines
					.Select((x, i) => (x, i))
					.Where(a => a.x[0] == '[')
					.Select(a => a.i)
					.ToList();

				groupBorder.Add(lines.Count());

				var values = (new string[tags.Length]).Select(x => "").ToArray();
				var opers = new bool[values.Length];

				string curChannelName = "";
				for (int ind = groupBorder[1]; ind < lines.Count(); ind++)
				{
					if (lines[ind][0] == '[')
					{
						curChannelName = lines[ind]
							.Replace("[", "")
							.Replace("]", "");
					}
					else
					{
						var curIndexArr = tags.Select((x, i) => (x: x, ind: i))
							.Where(a => a.x.Channel.Name == curChannelName)
							.Where(a => a.x.Name == lines[ind].Replace("\"", "").Split('=')[0])
							.Select(a => a.ind)
							.ToArray();

						if (curIndexArr.Length != 0)
						{
							int curTagInd = curIndexArr[0];
							// Quotes are removed and only the text between the first and second
							// '=' is kept as the value.
							values[curTagInd] = lines[ind].Replace("\"", "").Split('=')[1] ?? "";
							opers[curTagInd] = lines[ind].Contains("*");
							if (opers[curTagInd])
							{
								values[curTagInd] = values[curTagInd].Replace("*", "");
							}
						}
					}
				}


				// Any tag never assigned a value gets a fixed placeholder string instead of an
				// empty one.
				values = values.Select(x => !String.IsNullOrEmpty(x) ? x : "#н/д").ToArray();
				return (values, opers);
			}
		}
	}
