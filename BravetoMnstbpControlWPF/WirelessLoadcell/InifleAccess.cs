/*
 * Maps the public properties of a derived settings class to ini file keys through reflection. A
 * property takes part when it carries InifilingAttribute with Flg true; Load and Save further
 * require a SectionAttribute, whose name becomes the ini section while the property name is the
 * key, and convert values with the property type's TypeConverter. Copy snapshots the flagged
 * properties into a second instance held in m_tmpData, and BackToLatestLoadedFileParam writes that
 * snapshot back, so Copy must run before it.
 */
using System;
using System.IO;
using System.Reflection;
using System.ComponentModel;
using System.Text;
namespace WirelessLoadcell
{
	/// <summary>セクション名を定義するAttribute </summary>
	[AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Method | AttributeTargets.Property, AllowMultiple = false, Inherited = false)]
	class SectionAttribute : Attribute
	{
		string m_section;

		public SectionAttribute(string section)
		{
			m_section = section;
		}

		public string Section
		{
			get
			{
				return m_section;
			}
			set
			{
				m_section = value;
			}
		}
	}

	/// <summary>
	/// Marks a property for ini mapping; a property with false or without this attribute is skipped
	/// by every method below.
	/// </summary>
	[AttributeUsage(AttributeTargets.Property, AllowMultiple = false, Inherited = false)]
	class InifilingAttribute : Attribute
	{
		bool m_flg;

		public InifilingAttribute(bool flg)
		{
			m_flg = flg;
		}

		public bool Flg
		{
			get
			{
				return m_flg;
			}
			set
			{
				m_flg = value;
			}
		}
	}

	public class InifleAccess
	{
		protected string m_IniFilePath;
		/// <summary>
		/// Snapshot instance of the same runtime type, created on the first Copy and null until
		/// then.
		/// </summary>
		public Object m_tmpData;

		public InifleAccess()
		{
		}

		/// <summary>
		/// アプリケーションと同じフォルダにあるSetting.iniから読み込む
		/// </summary>
		/// <returns></returns>
		public bool Load()
		{
			bool ret = false;

			// The ini file is Setting.ini in the folder of the program path taken from
			// command-line element 0.
			string path = Environment.GetCommandLineArgs()[0];            // アプリケーションフルパスを取得
			string dir = Path.GetFullPath(path);                          // 絶対パスに変換
			string cDir = Path.GetDirectoryName(dir);                     // 最後の\を除いたフォルダパスのみを返す

			m_IniFilePath = Path.Combine(cDir, "Setting.ini");

			ret = Load(m_IniFilePath);

			return (ret);
		}

		/// <summary>
		/// ファイルからiniデータを読み込みプロパティーにセットする
		/// </summary>
		/// <returns>boolean</returns>
		public bool Load(string sFilePath)
		{
			bool bRet = true;
			// The path is stored before reading so later path-less LoadIniData and SaveIniData
			// calls use the same file.
			m_IniFilePath = sFilePath;
			bool bResult;
			string sRetInstring = null;

			// 現在のTypeを取得.
			Type thisType = this.GetType();

			// すべてのPropertyで調べていく
			foreach (PropertyInfo p in thisType.GetProperties())
			{
				// Propertyが持つAttributesを探索
				string sProName = p.Name.ToString();

				// iniファイルを舐めなそうなプロパティかをチェック
				Attribute[] atts = Attribute.GetCustomAttributes(p, typeof(InifilingAttribute));
				if(atts.Length == 0)
				{
					continue;
				}
				InifilingAttribute inifiling = (InifilingAttribute)atts[0];
				if(inifiling.Flg == false)
				{
					continue;
				}

				// Sectionを見て舐め舐めする
				Attribute[] secAtts = Attribute.GetCustomAttributes(p, typeof(SectionAttribute));
				// A flagged property without SectionAttribute is neither read nor counted in the
				// result.
				if (secAtts.Length != 0)
				{
					// SectionをiniファイルのSectionから読み込み
					// SectionAttributeを取得.
					SectionAttribute thisSectionType = (SectionAttribute)secAtts[0];
					// ここまで来てるってことはSectionAttributeつきだっってこと
					string sSection = thisSectionType.Section.ToString();

					// Passing an empty default makes a missing key fail rather than succeed with a
					// fallback.
					bResult = LoadIniData(sSection, sProName, "", sFilePath, out sRetInstring);
					if (bResult)
					{
						// 読み込めてるのでiniファイルの値をプロパティにセットする。
						TypeConverter cv = TypeDescriptor.GetConverter(p.PropertyType);
						// ConvertFrom uses the property type's converter; a value that does not
						// parse counts as a failure and leaves the property unchanged.
						try
						{
							object wObj = cv.ConvertFrom(sRetInstring);
							thisType.GetProperty(sProName).SetValue(this, wObj);
						}
						catch (Exception)
						{
							bResult = false;
						}

					}
					// 戻りもチェックしとく
					bRet &= bResult;
				}
			}
			// True only if every mapped key was found and parsed; the remaining properties are
			// still loaded when one is missing or does not parse.
			return bRet;
		}

		/// <summary>
		/// クラスの値をプロパティを元にini形式でファイルに保存する
		/// </summary>
		/// <param name="sIniFilePath"></param>
		/// <returns></returns>
		public uint Save(string sIniFilePath)
		{
			// Starts at 1 and is ANDed with each write result, so the return becomes 0 once any
			// write returns 0; with no mapped properties it stays 1.
			uint iRet = 1;
			// 現在のTypeを取得.
			Type thisType = this.GetType();

			// すべてのPropertyで調べていく
			foreach (PropertyInfo p in thisType.GetProperties())
			{
				// Propertyが持つAttributesを探索
				string sProName = p.Name.ToString();

				// iniファイルに保存するようなプロパティかをチェック
				Attribute[] atts = Attribute.GetCustomAttributes(p, typeof(InifilingAttribute));
				if (atts.Length == 0)
				{
					continue;
				}

				InifilingAttribute inifiling = (InifilingAttribute)atts[0];
				if (inifiling.Flg == false)
				{
					continue;
				}

				// Sectionを見て舐め舐めする
				Attribute[] secAtts = Attribute.GetCustomAttributes(p, typeof(SectionAttribute));
				if (secAtts.Length != 0)
				{
					// SectionAttributeを取得.
					SectionAttribute thisSectionType = (SectionAttribute)secAtts[0];

					string sSection = thisSectionType.Section.ToString();
					TypeConverter cv = TypeDescriptor.GetConverter(p.PropertyType);
					// The value is written as the text produced by the property type's converter,
					// the same converter Load uses to parse it back.
					string sText = (string)cv.ConvertTo(thisType.GetProperty(sProName).GetValue(this), typeof(string));

					// ファイルに保存
					iRet &= InifileUtils.WritePrivateProfileString(sSection, sProName, sText, sIniFilePath);
				}
			}
			return (iRet);
		}

		/// <summary>
		/// <para>フィールドの値を書き戻さないように、テンポラリに保存</para>
		/// <para>現在のクラスの値をフィールドが保持しているテンポラリにコピー</para>
		/// </summary>
		/// <returns>void</returns>
		public void Copy()
		{
			// 現在のTypeを取得.
			Type thisType = this.GetType();
      // The snapshot is created once through the public parameterless constructor of the runtime
      // type and reused by later calls.
      if (m_tmpData == null) m_tmpData = Activator.CreateInstance(thisType);

			// すべてのPropertyで調べていく
			foreach (PropertyInfo p in thisType.GetProperties())
			{
				Attribute[] atts = Attribute.GetCustomAttributes(p, typeof(InifilingAttribute));
				if (atts.Length == 0)
				{
					continue;
				}
				InifilingAttribute iniattr = (InifilingAttribute)atts[0];
				if (iniattr.Flg == false)
				{
					continue;
				}
				string sProName = p.Name.ToString();
				// Flagged properties are copied whether or not they have a SectionAttribute,
				// unlike in Load and Save.
				thisType.GetProperty(sProName).SetValue(m_tmpData, thisType.GetProperty(sProName).GetValue(this));
			}
		}

		/// <summary>
		/// <para>Loadで取り込んだパラメータに書き戻す</para>
		/// <para>値が上書きされた変数を読み込んだファイルに含まれる値で書き戻す</para>
		/// </summary>
		/// <returns>void</returns>
		public void BackToLatestLoadedFileParam()
		{
			// 現在のTypeを取得.
			Type thisType = this.GetType();

			// すべてのPropertyで調べていく
			foreach (PropertyInfo p in thisType.GetProperties())
			{
				// Propertyが持つAttributesを探索
				Attribute[] atts = Attribute.GetCustomAttributes(p, typeof(InifilingAttribute));
				if (atts.Length == 0)
				{
					continue;
				}

				InifilingAttribute inifiling = (InifilingAttribute)atts[0];
				if (inifiling.Flg == false)
				{
					continue;
				}

				// Values are read from m_tmpData, so without an earlier Copy GetValue gets a null
				// target and reflection throws.
				string sProName = p.Name.ToString();

				// プロパティインスタンスに束縛したプロパティに値をセットします
				thisType.GetProperty(sProName).SetValue(this, thisType.GetProperty(sProName).GetValue(m_tmpData));
			}
		}

		#region >>iniファイル取り扱い<<
		// --------------------- iniファイル取り扱いメソッド -------------------------------------
		//		iniファイル読込
		public bool LoadIniData(string sSection, string sKey, string sDefault, out string sReadString)
		{
			// Uses the path stored by the last Load; before any Load it is null.
			return LoadIniData(sSection, sKey, sDefault, m_IniFilePath, out sReadString);
		}

		public bool LoadIniData(string sSection, string sKey, string sDefault, string sIniFilePath, out string sReadString)
		{
			bool bRet = false;
			// The buffer holds 1024 characters including the terminator, so longer values come
			// back cut short.
			StringBuilder sReadBuffer = new StringBuilder(1024);
			sReadString = sDefault;

			uint iRet = InifileUtils.GetPrivateProfileString(sSection, sKey, sDefault, sReadBuffer, (uint)sReadBuffer.Capacity, sIniFilePath);
			// A zero return covers both a missing key with an empty default and a key whose value
			// is empty; either way sReadString keeps sDefault.
			if (iRet != 0)
			{
				bRet = true;
				sReadString = sReadBuffer.ToString();
			}
			return bRet;
		}

		//      iniファイル書込
		public uint SaveIniData(string sSection, string sKey, string sWriteString)
		{
			// Writes to the path stored by the last Load; WritePrivateProfileString returns
			// nonzero on success and 0 on failure.
			return InifileUtils.WritePrivateProfileString(sSection, sKey, sWriteString, m_IniFilePath);
		}

		public uint SaveIniData(string sSection, string sKey, string sIniFilePath, string sWriteString)
		{
			return InifileUtils.WritePrivateProfileString(sSection, sKey, sWriteString, sIniFilePath);
		}
		#endregion
	}
}
