/*
 * Tests run the RHS coherence check against files built line by line, then compare the
 * retained-records file, the rejection log and the summary file it writes. Ctl writes the lines to
 * a per-test temporary directory, calls ctlCoherRHS with derived output paths and reads all three
 * outputs back. The read, ignored and error counters come back through out parameters into
 * instance fields, so they describe the most recent Ctl call. The last test runs the program's
 * entry point on sample files instead.
 */
using System;
using System.IO;
using QUATEVIA.API.PP.SSR.GENRHA;
using Xunit;

namespace QUATEVIA.API.PP.SSR.GENRHA.Tests
{
	/// <summary>
	/// Tests du contrôle de cohérence RHS (ctlCoherRHS) et du programme appelant (Main)
	/// </summary>
	public class CtlRHSTests
	{
		const string FINESS = "630000131";

		/// <summary>
		/// RHS M05 : FINESS, format, semaine en 94, année en 96, nombres DAS/CdARR/CCAM en 152, puis les zones
		/// </summary>
		static string Rhs(string sFINESS, string sSem, string sAnnee, string sNb = "0000000", string sZones = "", string sFmt = "M05")
		{
			// With the 9-character FINESS and "M05", the prefix is padded to 94, the week fills
			// 94–95, the year padded to 56 ends at 152, and the seven count digits follow.
			return (sFINESS + sFmt).PadRight(94) + sSem + sAnnee.PadRight(56) + sNb + sZones;
		}

		/// <summary>
		/// xUnit builds a new instance for each test, so each test writes into its own directory
		/// and output files never collide.
		/// </summary>
		readonly string sRep = Directory.CreateTempSubdirectory().FullName;
		long lNbLu, lNbIgnore, lNbErr;

		/// <summary>
		/// appel du contrôle sur les lignes données ; rend le retour, le résultat, le log et le _err
		/// </summary>
		(bool bOk, string[] sResult, string sLog, string sErr) Ctl(int iTrimestre, int iAnnee, params string[] sLignes)
		{
			string sFic = Path.Combine(sRep, "RHS.txt");
			File.WriteAllLines(sFic, sLignes);
			// Output paths only append a suffix to the input path, so the reads below find them.
			bool bOk = new CtlRHS().ctlCoherRHS(sFic, sFic + ".res", sFic + ".log", sFic + ".err", FINESS, iTrimestre, iAnnee, out lNbLu, out lNbIgnore, out lNbErr);
			return (bOk, File.ReadAllLines(sFic + ".res"), File.ReadAllText(sFic + ".log"), File.ReadAllText(sFic + ".err"));
		}

		[Fact]
		public void FichierM05ValideEcritSesEnregistrements()
		{
			string sRhs1 = Rhs(FINESS, "01", "2008", "0100201", "I10     AGR+0101ZZR+0102ZBQK0020001");
			string sRhs2 = Rhs(FINESS, "10", "2008");
			var r = Ctl(3, 2008, sRhs1, "", sRhs2);

			Assert.True(r.bOk);
			Assert.Equal(new[] { sRhs1, sRhs2 }, r.sResult);
			// The blank line counts as read and ignored but not as an error; the summary's "LUS"
			// count of 2 leaves it out.
			Assert.Equal((3L, 1L, 0L), (lNbLu, lNbIgnore, lNbErr));
			Assert.Equal("", r.sLog);
			Assert.Contains("NB ENREGISTREMENTS LUS           :2", r.sErr);
			Assert.Contains("NB ENREGISTREMENTS EXPLOITABLES  :2", r.sErr);
			Assert.Contains("NB ENREGISTREMENTS EN ERREUR     :0", r.sErr);
			// The per-reason breakdown is written only when some record is in error.
			Assert.DoesNotContain("DONT", r.sErr);
		}

		[Fact]
		public void ChaqueRejetADeSonMotifEtSonCompteEtAucunRetenuRendFaux()
		{
			// Each line breaks one rule: too short, declared count with no zone, wrong format,
			// non-digit count, '*' in a zone, other FINESS, year out of the quarter.
			string[] sLignes =
			{
				FINESS + "M05",
				Rhs(FINESS, "02", "2008", "0100000"),
				Rhs(FINESS, "02", "2008", sFmt: "M07"),
				Rhs(FINESS, "02", "2008", "0A00000"),
				Rhs(FINESS, "02", "2008", "0000100", "ZZR*0102"),
				Rhs("690000000", "02", "2008"),
				Rhs(FINESS, "02", "2007"),
			};
			var r = Ctl(3, 2008, sLignes);

			Assert.False(r.bOk);
			Assert.Empty(r.sResult);
			Assert.Equal((7L, 0L, 7L), (lNbLu, lNbIgnore, lNbErr));
			string[] sTags = { "[LONGUEUR INVALIDE]", "[LONGUEUR INVALIDE]", "[FORMAT INVALIDE]", "[FORMAT NOMBRE INVALIDE]", "[CARACTERE ILLICITE]", "[ERREUR FINESS]", "[HORS PERIODE]" };
			for (int i = 0; i < sLignes.Length; i++)
			{
				// Each log entry is the reason tag followed by the whole rejected line in
				// brackets.
				Assert.Contains(sTags[i] + ":[" + sLignes[i] + "]", r.sLog);
			}
			Assert.Contains("NB ENREGISTREMENTS EN ERREUR     :7", r.sErr);
			Assert.Contains("   - [FORMAT INVALIDE]         :1", r.sErr);
			Assert.Contains("   - [LONGUEUR INVALIDE]       :2", r.sErr);
			Assert.Contains("   - [CARACTERE ILLICITE]      :1", r.sErr);
			Assert.Contains("   - [ERREUR FINESS]           :1", r.sErr);
			Assert.Contains("   - [HORS PERIODE]            :1", r.sErr);
			Assert.Contains("   - [FORMAT NOMBRE INVALIDE]  :1", r.sErr);
		}

		[Fact]
		public void EnregistrementGroupeM15LuDouzeCaracteresPlusLoin()
		{
			// The 12-character prefix ends in "M15", and the RHS fields are read 12 characters
			// further on.
			string sRhs = "0801A1 01M15" + Rhs(FINESS, "05", "2008", "0100001", "E119    ZBQK0020001");
			var r = Ctl(3, 2008, sRhs);

			Assert.True(r.bOk);
			Assert.Equal(new[] { sRhs }, r.sResult);
			Assert.Equal(0L, lNbErr);
		}

		[Fact]
		public void PeriodeFinTrimestreEtAnneeHorsTable()
		{
			string sSem13 = Rhs(FINESS, "13", "2008");
			string sSem14 = Rhs(FINESS, "14", "2008");
			// For quarter 3 of 2008, week 13 is kept and week 14 is rejected.
			var r = Ctl(3, 2008, sSem13, sSem14);

			Assert.Equal(new[] { sSem13 }, r.sResult);
			Assert.Equal("[HORS PERIODE]:[" + sSem14 + "]" + Environment.NewLine, r.sLog);

			// For 2011 even week 01 is rejected, and with nothing kept the check returns false.
			r = Ctl(3, 2011, Rhs(FINESS, "01", "2011"));
			Assert.False(r.bOk);
			Assert.Contains("   - [HORS PERIODE]            :1", r.sErr);
		}

		[Fact]
		public void ProgrammeControleLesDeuxFichiersDeSonRepertoire()
		{
			foreach (string sFic in Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "fichiers_test")))
			{
				File.Copy(sFic, Path.Combine(sRep, Path.GetFileName(sFic)));
			}
			// Main is static, so the target is null; the directory is the only argument.
			typeof(CtlRHS).Assembly.EntryPoint.Invoke(null, new object[] { new[] { sRep } });

			foreach (string sGrp in new[] { "", ".grp" })
			{
				string[] sRhs = File.ReadAllLines(Path.Combine(sRep, "RHS_M05" + sGrp + ".txt"));
				// In each sample file the first two records are kept and the third is rejected for
				// this reason.
				string sMotif = (sGrp == "") ? "[HORS PERIODE]" : "[LONGUEUR INVALIDE]";
				Assert.Equal(sRhs[..2], File.ReadAllLines(Path.Combine(sRep, "res" + sGrp + ".txt")));
				Assert.Equal(new[] { sMotif + ":[" + sRhs[2] + "]" }, File.ReadAllLines(Path.Combine(sRep, "res_log" + sGrp + ".txt")));
				string sErr = File.ReadAllText(Path.Combine(sRep, "res_err" + sGrp + ".txt"));
				Assert.Contains("NB ENREGISTREMENTS EXPLOITABLES  :2", sErr);
				Assert.Contains("   - " + sMotif, sErr);
			}
		}
	}
}
