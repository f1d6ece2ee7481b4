using System;
using System.IO;
using System.Text.RegularExpressions;

namespace QUATEVIA.API.PP.SSR.GENRHA
{
	/// <summary>
	/// Contrôle de cohérence d'un RHS (info specialité SSR)
	/// dans une classification "reportable"
	/// </summary>
	public class CtlRHS
	{
		const int OFS_NO_FINESS   = 0;
		const int OFS_VER_FMT     = 9;
		const int OFS_NB_ACT_DAS  = 152;
		const int OFS_NB_ACT_CCAM = 157;
		const int OFS_NB_ACT_CdARR= 154;
		const int OFS_NOSEM_RHS   = 94;
		const int OFS_ANNEE_RHS   = 96;

		const int TAIL_NO_FINESS   = 9;
		const int TAIL_INFO_GRP    = 12;
		const int TAIL_VER_FMT     = 3;
		const int TAIL_NB_ACT_DAS  = 2;
		const int TAIL_NB_ACT_CCAM = 2;
		const int TAIL_NB_ACT_CdARR= 3;
		const int TAILL_RHS_FIXE   = 159;
		const int TAILL_DAS        = 8;
		const int TAILL_ACT_CCAM   = 11;
		const int TAILL_ACT_CdARR  = 8;
		const int TAILL_NOSEM_RHS  = 2;
		const int TAILL_ANNEE_RHS  = 4;


		const int NB_MAX_DAS       = 99;
		const int NB_MAX_ACT_CCAM  = 99;
		const int NB_MAX_ACT_CdARR = 999;
		const int ANNEE_DEB_SSR    = 1998;
		

		/// <summary>
		///	contrôle des caractères autorisés
		/// </summary>
		private bool verifCarUtil (string sRHS)
		{
			// Allowed characters are digits, letters, '+', space and '-'. The '-' stands last in
			// the class, so it is a literal and not a range.
			Regex carInval = new Regex("[^0-9a-zA-Z+ -]");
			return !carInval.IsMatch(sRHS) ;
		}

		/// <summary>
		///	contôle que l'on est bien en présence d'un nombre
		/// </summary>
		private bool verifNumeric (string sNb)
		{
			// Anchored at both ends, so the whole string must be digits; an empty string fails.
			Regex reg = new Regex("^[0-9]+$");
			return reg.IsMatch(sNb);
		}

		/// <summary>
		/// controle que le finess soit cohérent avec le fichier issu
		///	de la tarification
		/// </summary>
		private bool verifFINESS (string sRHS, int iOffGrp, string sFINESS)
		{
			return (sRHS.Substring(OFS_NO_FINESS+iOffGrp,TAIL_NO_FINESS)== sFINESS);
		}

		/// <summary>
		/// controle que le semestre et l'année fournis en paramètre
		/// sont l'année semestre demandé
		/// </summary>
		private bool verifNoSem (string sRHS, int iOffGrp, int iTrimestre, int iAnnee)
		{
			// Each table is indexed by iAnnee - ANNEE_DEB_SSR and has 13 entries, covering 1998 to
			// 2010. Any other year goes out of range and the catch returns false.
			int[] iMaxTrim1 = {199813, 199912, 200013, 200113, 200213, 200313, 200413, 200513, 200613, 200713, 200813, 200913, 201013};
			int[] iMaxTrim2 = {199826, 199925, 200026, 200126, 200226, 200326, 200426, 200526, 200626, 200726, 200826, 200926, 201025};
			int[] iMaxTrim3 = {199839, 199939, 200039, 200139, 200239, 200339, 200440, 200539, 200639, 200739, 200839, 200939, 201039};
			int[] iMaxTrim4 = {199853, 199952, 200052, 200152, 200252, 200352, 200453, 200552, 200652, 200752, 200852, 200953, 201053};

			int iMaxSem = 0;
			int iMinSem = 999999;
			int iSemRHS ;
			try
			{
				// Periods compare as year*100 + number; for 2008 the lower bound is 200801.
				iMinSem = (iAnnee*100)+1;
				// Only 3, 6 and 9 pick a specific table; any other value uses the fourth.
				switch (iTrimestre)
				{
					case 3:
						iMaxSem = iMaxTrim1[iAnnee-ANNEE_DEB_SSR];
						break;
					case 6:
						iMaxSem = iMaxTrim2[iAnnee-ANNEE_DEB_SSR];
						break;
					case 9:
						iMaxSem = iMaxTrim3[iAnnee-ANNEE_DEB_SSR];
						break;
					default:
						iMaxSem = iMaxTrim4[iAnnee-ANNEE_DEB_SSR];
						break;
				}
			
				// A non-numeric year or number makes Convert throw, and the line is then reported
				// as out of period.
				iSemRHS = Convert.ToInt32(sRHS.Substring(OFS_ANNEE_RHS+iOffGrp,TAILL_ANNEE_RHS).Trim())*100 +
					      Convert.ToInt32(sRHS.Substring(OFS_NOSEM_RHS+iOffGrp,TAILL_NOSEM_RHS).Trim());

				return ((iSemRHS >= iMinSem) && (iSemRHS <= iMaxSem));
			} 
			catch
			{
				return false;
			}
		}

		/// <summary>
		/// contrôle que l'enregistrement contienne bien toutes les rubriques
		/// normatives
		/// </summary>
		private bool verifLgEnrg (string sRHS, int iTailleAct, int iTailleDas, int iTailleActCdARR, int iOffGrp, int iNbAct, int iNbDas, int iNbActCdARR)
		{
			// For M05 with 2 CCAM acts, 1 DAS and 3 CdARR acts, the expected length is 159 + 2*11
			// + 1*8 + 3*8 = 213.
			return (sRHS.Length == TAILL_RHS_FIXE + iOffGrp + (iNbAct*iTailleAct) + (iNbDas*iTailleDas) + (iNbActCdARR*iTailleActCdARR));
		}

		/// <summary>
		/// Contrôle
		/// </summary>
		public bool ctlCoherRHS(string sNomFicRHS, string sFicResult, string sFicLog, string sFicErr, string sFINESS, int iTrimestre, int iAnnee, out long lNbLu, out long lNbIgnore, out long lNbErr)
		{
			int iTailleAct ;
			int iOffGrp ;
			string lignelue ;
			int iTailleLineLue =0;
			string sLgVerFmt = "" ;
			int iNbAct ;
			int iNbDas = 0 ;
			int iNbActCdARR = 0 ;
			string sNbAct = "";
			string sNbDAS = "";
			string sNbActCdARR = "";

			long lNbFmtErr = 0;
			long lNbLgErr = 0;
			long lNbNbErr = 0;
			long lNbHP = 0;
			long lNbErrFin = 0;
			long lNbCarIll = 0;


			// The three files are opened before the try, so the finally block closes them whether
			// the loop ends normally or throws.
			StreamReader tr = new StreamReader(sNomFicRHS,System.Text.Encoding.Default);
			StreamWriter tw = new StreamWriter(sFicResult,false, System.Text.Encoding.Default);
			StreamWriter twlog = new StreamWriter(sFicLog,false, System.Text.Encoding.Default);
			try
			{
				iTailleAct=0; iOffGrp=0;
				// The out counters are set before anything is read; every line read adds one to
				// lNbLu, and each rejected line adds one to lNbErr and to exactly one category
				// counter.
				lNbLu = 0;	lNbIgnore = 0;	lNbErr = 0 ;
				while ((lignelue = tr.ReadLine()) != null)
				{
					// compteur de ligne d'entrée
					lNbLu++;
				
					// controle si ligne vide
					iTailleLineLue = lignelue.Length;
					if (iTailleLineLue == 0)
					{
						lNbIgnore++;
						continue;
					}

					// controle que l'allure générale de la ligne
					// est compatible avec un enregistrement
					// rhs reportable spé SSR
					if (iTailleLineLue < TAILL_RHS_FIXE || iTailleLineLue > 4455)
					{
						lNbLgErr++;
						lNbErr++;
						twlog.WriteLine("[LONGUEUR INVALIDE]:[{0}]",lignelue);
						continue;
					}

					// contrôle du format de l'enregistrement
					sLgVerFmt = lignelue.Substring(OFS_VER_FMT,TAIL_VER_FMT).ToUpper();
					// Only M05 and M15 are accepted; M15 shifts every field after the FINESS by
					// TAIL_INFO_GRP. A zero iTailleAct marks any other format as invalid.
					switch (sLgVerFmt)
					{
						case "M05" :
						iOffGrp = 0;
						iTailleAct = TAILL_ACT_CCAM;
						break;

						case "M15" :
						iOffGrp = TAIL_INFO_GRP;
						iTailleAct = TAILL_ACT_CCAM;
						break;

						default:
						iOffGrp = 0;
						iTailleAct = 0;
						break;
					}

					if (iTailleAct == 0)
					{
						lNbFmtErr++;
						lNbErr++;
						twlog.WriteLine("[FORMAT INVALIDE]:[{0}]",lignelue);
						continue;
					}


					// récup du nb d'actes identifié dans le RHS
					try
					{	
						// nb actes
						sNbAct = lignelue.Substring(OFS_NB_ACT_CCAM+iOffGrp,TAIL_NB_ACT_CCAM).Trim();
						// Trim runs first, so padded fields are accepted; an all-blank field trims
						// to empty and fails the check.
						if (verifNumeric(sNbAct))
						{
							iNbAct = Convert.ToInt32(sNbAct);
						}
						else
						{
							throw new Exception ("[FORMAT NOMBRE INVALIDE]");
						}

						// nb das
						sNbDAS = lignelue.Substring(OFS_NB_ACT_DAS+iOffGrp,TAIL_NB_ACT_DAS).Trim();
						if (verifNumeric(sNbDAS))
						{
							iNbDas = Convert.ToInt32(sNbDAS);
						}
						else
						{
							throw new Exception ("[FORMAT NOMBRE INVALIDE]");
						}

						// nb actes CdARR
						sNbActCdARR = lignelue.Substring(OFS_NB_ACT_CdARR+iOffGrp,TAIL_NB_ACT_CdARR).Trim();
						if (verifNumeric(sNbActCdARR))
						{
							iNbActCdARR = Convert.ToInt32(sNbActCdARR);
						}
						else
						{
							throw new Exception ("[FORMAT NOMBRE INVALIDE]");
						}

						// controle longueur globale entrées complètes attendues
						if (verifLgEnrg (lignelue, iTailleAct, TAILL_DAS, TAILL_ACT_CdARR, iOffGrp, iNbAct, iNbDas, iNbActCdARR))
						{
							// controle que l'on a des caractères admissibles
							if (verifCarUtil(lignelue))
							{
								// controle FINESS identique à celui du fichier traité
								if (verifFINESS (lignelue, iOffGrp, sFINESS))
								{
									// controle que l'on a bien l'année demandée (HP si diff)
									if (!verifNoSem (lignelue, iOffGrp, iTrimestre, iAnnee))
									{
										lNbErr++;
										lNbHP++;
										twlog.WriteLine("[HORS PERIODE]:[{0}]",lignelue);
									}
									else
									{
										// ici tout va bien; on ecrit
										tw.WriteLine(lignelue);
									}
								}
								else
								{
									lNbErr++;
									lNbErrFin++;
									twlog.WriteLine("[ERREUR FINESS]:[{0}]",lignelue);
								}
							}
							else
							{
								lNbErr++;
								lNbCarIll++;
								twlog.WriteLine("[CARACTERE ILLICITE]:[{0}]",lignelue);
							}
						}
						else
						{
							lNbErr++;
							lNbLgErr++;
							twlog.WriteLine("[LONGUEUR INVALIDE]:[{0}]",lignelue);
						}
					}
					catch (Exception e)
					{
						lNbErr++;
						lNbNbErr++;
						twlog.WriteLine(e.Message + ":[{0}]",lignelue);
						continue;
					}
				
				}
				// Empty lines are left out of the read count passed to the report.
				WriteLog (sFicErr, lNbLu-lNbIgnore, lNbNbErr, lNbLgErr, lNbHP, lNbFmtErr, lNbErrFin, lNbCarIll);
				// True when at least one non-empty line passed every check.
				return ((lNbLu-(lNbIgnore+lNbErr)) > 0);
			}
			catch(Exception e)
			{
				// controle de l'erreur d'execution remontée par la classe
				throw new Exception("Erreur dans le controle de format du fichier de RHS"
					+ Environment.NewLine + e.Message, e.InnerException);
			}
			finally
			{
				// fermeture de tous les fichiers
				twlog.Close();
				tw.Close();
				tr.Close();
			}
		}

		/// <summary>
		/// ecriture du fichier _err contenant des info compte rendu
		/// </summary>
		private void WriteLog(string sFicErr, long lNbLu, long lNbNbInv, long lNbLgInv,
			long lNbHP, long lNbFmtInv, long lNbErrFin, long lNbCarIll) 
		{
			StreamWriter tw = new StreamWriter(sFicErr,false, System.Text.Encoding.Default);
			try
			{
				tw.WriteLine("NB ENREGISTREMENTS LUS           :{0}",(lNbLu).ToString("########0"));
				// The error counters do not overlap, so usable = read - errors.
				tw.WriteLine("NB ENREGISTREMENTS EXPLOITABLES  :{0}",(lNbLu-lNbNbInv-lNbLgInv-lNbHP-lNbFmtInv-lNbErrFin-lNbCarIll).ToString("########0"));
				tw.WriteLine();
				tw.WriteLine("NB ENREGISTREMENTS EN ERREUR     :{0}",(lNbNbInv+lNbLgInv+lNbHP+lNbFmtInv+lNbErrFin+lNbCarIll).ToString("########0"));
				if ((lNbNbInv+lNbLgInv+lNbHP+lNbFmtInv+lNbErrFin+lNbCarIll) > 0)
				{
					tw.WriteLine("DONT : ");
				}
				if (lNbFmtInv>0)
				{
					tw.WriteLine("   - [FORMAT INVALIDE]         :{0}",lNbFmtInv.ToString("########0"));
				}
				if (lNbLgInv>0)
				{
					tw.WriteLine("   - [LONGUEUR INVALIDE]       :{0}",lNbLgInv.ToString("########0"));
				}
				if (lNbCarIll>0)
				{
					tw.WriteLine("   - [CARACTERE ILLICITE]      :{0}",lNbCarIll.ToString("########0"));
				}
				if (lNbErrFin>0)
				{
					tw.WriteLine("   - [ERREUR FINESS]           :{0}",lNbErrFin.ToString("########0"));
				}
				if (lNbHP>0)
				{
					tw.WriteLine("   - [HORS PERIODE]            :{0}",lNbHP.ToString("########0"));
				}
				if (lNbNbInv>0)
				{
					tw.WriteLine("   - [FORMAT NOMBRE INVALIDE]  :{0}",lNbNbInv.ToString("########0"));
				}
			}
			catch(Exception e)
			{
				throw e;
			}
			finally
			{
				tw.Close();
			}
		}

		

		/// <summary>
		/// emulation de programme appelant qui ne respecte pas les arguments 
		/// reçus lors de l'appel depuis vig_test 
		/// </summary>
		[STAThread]
		static void Main(string[] args)
		{
			// répertoire de travail
			string sRep = (args.Length > 0) ? args[0] : @"C:\projetVS\SSR\CtlFmt\fichiers_test";
			// dll à tester
			CtlRHS myCtlRHS = new CtlRHS();

			// paramètres dll
			string sFicTest ;
			string sFicResult ;
			string sFicLog ;
			string sFicErr ;
			string sFINESS ;
			int iTrim ;
			int iAnn ;
			// paramètres retour
			long lNbLu = 0;
			long lNbIgnore = 0;
			long lNbErr    = 0;

			// appel avec les éléments souhaités
			sFicTest    = Path.Combine(sRep, @"RHS_M05.txt");
			sFicResult  = Path.Combine(sRep, @"res.txt");
			sFicLog     = Path.Combine(sRep, @"res_log.txt");
			sFicErr     = Path.Combine(sRep, @"res_err.txt");
			sFINESS     = @"630000131";
			iTrim       = 3;
			iAnn        = 2008;

			myCtlRHS.ctlCoherRHS(sFicTest,sFicResult, sFicLog, sFicErr, sFINESS,iTrim, iAnn, out lNbLu, out lNbIgnore, out lNbErr);

			// appel avec les éléments souhaités
			sFicTest    = Path.Combine(sRep, @"RHS_M05.grp.txt");
			sFicResult  = Path.Combine(sRep, @"res.grp.txt");
			sFicLog     = Path.Combine(sRep, @"res_log.grp.txt");
			sFicErr     = Path.Combine(sRep, @"res_err.grp.txt");
			sFINESS     = @"630000131";
			iTrim       = 3;
			iAnn        = 2008;

			lNbErr=0;lNbIgnore=0;lNbLu=0;

			myCtlRHS.ctlCoherRHS(sFicTest,sFicResult, sFicLog,sFicErr,sFINESS,iTrim, iAnn, out lNbLu, out lNbIgnore, out lNbErr);
		}



	}
}
