/*
 * Splits a string of Spanish surnames into a first and second surname. The words are first grouped
 * so that a word of three or fewer characters, such as "de" or "la", joins the word after it. The
 * groups are then shared out from both ends, always adding to whichever side has fewer words.
 * Parse returns the pair as a two-element array, with empty strings where nothing was found.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace BrivoNia{
  public class ParseApellidos{
    private string ap1 = "";
    private string ap2 = "";

    public class grupo_apellidos{
      public string cad;
      public int npalabras;
    }

    public ParseApellidos(string apellidos){
      List<grupo_apellidos> apl = new List<grupo_apellidos>();
      string[] arraypalabras = apellidos.Split(' ');
      StringBuilder sb = new StringBuilder("");
      int npalabrasgrupo = 0;
      string palabraanterior = "";
      // When a group is open and the previous word is longer than three characters, the group is
      // closed and a-- makes this word be read again as the start of a new group. "de la Fuente
      // García" gives "de la Fuente" (3 words) and "García" (1).
      for (int a = 0; a < arraypalabras.Length; a++){
        string palabra = arraypalabras[a];
        if (palabra == "")
          continue;
        if (npalabrasgrupo > 0){ //seguimos leyendo de un apellido \"compuesto\"
          if (a == 0 || palabraanterior.Length > 3){ //la palabra anterior tiene mas de 3 caracteres
            //guardamos el anterior apellido compuesto y volvemos a leer esta palabra como primera de un nuevo apellido completo
            grupo_apellidos ga = new grupo_apellidos();
            ga.cad = sb.ToString();
            sb = new StringBuilder();
            ga.npalabras = npalabrasgrupo;
            npalabrasgrupo = 0;
            apl.Add(ga);
            a--;
            continue;
          }else{
            sb.Append(' ');
          }
        }
        npalabrasgrupo++;
        sb.Append(palabra);
        palabraanterior = palabra;
      }
      if (npalabrasgrupo > 0){
        grupo_apellidos ga = new grupo_apellidos();
        ga.cad = sb.ToString();
        ga.npalabras = npalabrasgrupo;
        apl.Add(ga);
      }
      // With no words both surnames stay empty; with one group it all goes to the first surname.
      if (apl.Count < 2){
        if (apl.Count == 1)
          ap1 = apl[0].cad;
        return;
      }

      int iap1 = 0; //indice del primer apellido
      int iap2 = apl.Count - 1; //indice del segundo apellido
      int icontarap1 = 0;
      int icontarap2 = 0;
      bool ap1escogido;
      StringBuilder sbap1 = new StringBuilder();
      string sap2 = "";
      // Ties favour the first surname, and with two or more groups each side gets at least one.
      // With the groups "Pérez", "García" and "López", "Pérez" goes to the first, "López" to the
      // second, then "García" joins the first on the 1–1 tie.
      do{
        ap1escogido = (icontarap1 <= icontarap2);
        if (ap1escogido){
          if (icontarap1 > 0) sbap1.Append(' ');
          sbap1.Append(apl[iap1].cad);
          icontarap1 += apl[iap1].npalabras;
          iap1++;
        }else{
          if (sap2.Length == 0)
            sap2 = apl[iap2].cad;
          else
            sap2 = apl[iap2].cad + ' ' + sap2;
          icontarap2 += apl[iap2].npalabras;
          iap2--;
        }
      } while (iap1 <= iap2);

      ap1 = sbap1.ToString();
      ap2 = sap2;
    }

    public static string[] Parse(string apellidos){
      ParseApellidos app = new ParseApellidos(apellidos);
      return new string[] { app.ap1, app.ap2 };
    }
  }
}
