/*
 * Runs a Windows Forms dialog that finds a signing certificate in the current user's personal
 * store, reads the signer's personal data from it, and collects the electoral data needed to sign.
 * The constructor fills the election, constituency and candidacy combos from the static lists,
 * Program data and saved settings. button1_Click calls SearchCertificate, which builds each
 * certificate's chain, accepts it when the root's SHA-1 is a key of goodSHA1Certs, and hands it to
 * the matching check method to fill a Firmante. The chosen certificate and its chain are kept in
 * certSelected and certChain. Every edit then reruns UpdateDoIt, and buttonSign_Click passes the
 * form values and both certificate fields to DoSign.Now.
 */
using System;
using System.Text;
using System.Text.RegularExpressions;
using System.Drawing;
using System.Diagnostics;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Windows.Forms;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Cms;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.X509.Store;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities.Date;
using Org.BouncyCastle.Utilities.Collections;
using Org.BouncyCastle.Utilities.Encoders;
using Org.BouncyCastle.Math;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Configuration;
using X509Certificate = Org.BouncyCastle.X509.X509Certificate;
using AttributeTable = Org.BouncyCastle.Asn1.Cms.AttributeTable;

namespace BrivoNia
{
    public class FormElecciones : System.Windows.Forms.Form
    {
        #region "miembros"
        /// <summary>
        /// button1_Click casts this enum to int as the index of comboBoxTipoID, whose items are
        /// "NIF" then "NIE", so this member order must match the combo's item order.
        /// </summary>
        public enum TipoId {NIF, NIE};
        /// <summary>
        /// Display text for each TipoId, in the same two spellings as the comboBoxTipoID items.
        /// </summary>
        public Dictionary<TipoId, string> TipoIDST = new Dictionary<TipoId, string> () {
            {TipoId.NIF, "NIF"},
            {TipoId.NIE, "NIE"}  };

        /// <summary>
        /// Items of comboBoxtipoelecciones. The constructor preselects "CONGRESO Y SENADO" and a
        /// configured DefaultElecciones by exact text, so those strings must match an entry here to
        /// take effect.
        /// </summary>
        public List<string> tipoElecciones = new List<string>(){
            "CONGRESO",
            "SENADO",
            "CONGRESO Y SENADO",
            "PARLAMENTO EUROPEO"};

        /// <summary>
        /// Works as an allow-list: a constituency key of Program.partidosCircunscripcion reaches
        /// comboBoxcircunscripcionINE only if the same text, accents included, appears in this
        /// list.
        /// </summary>
        public List<string> codigosINE = new List<string>() {
            "Araba/Álava",
            "Albacete",
            "Alicante/Alacant",
            "Almería",
            "Ávila",
            "Badajoz",
            "Balears, Illes",
            "Mallorca",
            "Menorca",
            "Ibiza-Formentera",
            "Barcelona",
            "Burgos",
            "Cáceres",
            "Cádiz",
            "Castellón/Castelló",
            "Ciudad Real",
            "Córdoba",
            "Coruña, A",
            "Cuenca",
            "Girona",
            "Granada",
            "Guadalajara",
            "Gipuzkoa",
            "Huelva",
            "Huesca",
            "Jaén",
            "León",
            "Lleida",
            "Rioja, La",
            "Lugo",
            "Madrid",
            "Málaga",
            "Murcia",
            "Navarra",
            "Ourense",
            "Asturias",
            "Palencia",
            "Palmas, Las",
            "Gran Canaria",
            "Fuerteventura",
            "Lanzarote",
            "Pontevedra",
            "Salamanca",
            "Santa Cruz de Tenerife",
            "Tenerife",
            "La Palma",
            "El Hierro",
            "La Gomera",
            "Cantabria",
            "Segovia",
            "Sevilla",
            "Soria",
            "Tarragona",
            "Teruel",
            "Toledo",
            "Valencia/València",
            "Valladolid",
            "Bizkaia",
            "Zamora",
            "Zaragoza",
            "Ceuta",
            "Melilla",
            "Circunscripción Nacional"};

        /// <summary>
        /// Keys are the lowercase hex SHA-1 of a chain root's DER encoding, compared in
        /// SearchCertificate with ToHex(...).ToLowerInvariant(). The value selects which check
        /// method parses the end certificate. Accepting another root needs a key here, a CertType
        /// member and a case in SearchCertificate's switch.
        /// </summary>
        public Dictionary<string, CertType> goodSHA1Certs = new Dictionary<string, CertType>() {
            {"b38fecec0b148aa686c3d00f01ecc8848e8085eb", CertType.DNIe},
            {"43f9b110d5bafd48225231b0d0082b372fef9a54", CertType.FNMT},
            {"a073e5c5bd43610d864c21130a855857cc9cea46", CertType.ACCV},
            {"4a3f8d6bdc0e1ecfcd72e377def2d7ff92c19bc7", CertType.Izenpe},
        };


        /// <summary>
        /// Chooses the parser in SearchCertificate's switch: checkDNIe, checkFNMT, checkACCV or
        /// checkIzenpe.
        /// </summary>
        public enum CertType {DNIe, FNMT, ACCV, Izenpe};

        /// <summary>
        /// End-entity certificate chosen by the last successful search; buttonSign_Click sends it
        /// as certUser.
        /// </summary>
        public X509Certificate2 certSelected;

        /// <summary>
        /// Personal data read from a certificate. Fields left null are ones the certificate didn't
        /// provide, and button1_Click leaves their text boxes for the user to fill in.
        /// </summary>
        public class Firmante
        {
            public string nombre, apellido1, apellido2;
            public TipoId tipoId;
            public string ID;
            public string fnac;
            /// <summary>
            /// Set only by checkIzenpe, whose surnames come from splitting one string;
            /// SearchCertificate then warns the user to check them.
            /// </summary>
            public bool apellidos_parsed;
        }

        /// <summary>
        /// Bouncy Castle copies of the chosen chain, end certificate first and root last.
        /// SearchCertificate replaces it through its ref parameter, and buttonSign_Click sends it
        /// on.
        /// </summary>
        public List<X509Certificate> certChain = new List<X509Certificate>();

        /// <summary>
        /// Bundles one accepted certificate with its chain and extracted data, so a pick made in
        /// the selection dialog can be mapped back to everything found for it.
        /// </summary>
        public class Combo
        {
            public X509Certificate2 x509out;
            public List<X509Certificate> x509chain = new List<X509Certificate>();
            public Firmante firmante;
        }
#endregion

        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.Button button1;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.Label label4;
        private System.Windows.Forms.Label label5;
        private System.Windows.Forms.Label label6;
        private System.Windows.Forms.Panel panel1;
        private System.Windows.Forms.Label label7;
        private System.Windows.Forms.Panel panel2;
        private System.Windows.Forms.Label label8;
        private System.Windows.Forms.Label label9;
        private System.Windows.Forms.Label label11;
        private System.Windows.Forms.Label label10;
        private System.Windows.Forms.TextBox textBoxID;
        private System.Windows.Forms.ComboBox comboBoxTipoID;
        private System.Windows.Forms.TextBox textBoxFNac;
        private System.Windows.Forms.TextBox textBoxApellido2;
        private System.Windows.Forms.TextBox textBoxApellido1;
        private System.Windows.Forms.TextBox textBoxNombre;
        private System.Windows.Forms.ComboBox comboBoxcircunscripcionINE;
        private System.Windows.Forms.ComboBox comboBoxtipoelecciones;
        private System.Windows.Forms.Button buttonFNac;
        private System.Windows.Forms.Label label12;
        private System.Windows.Forms.ComboBox comboBoxCandidatura;
        private System.Windows.Forms.Button buttonSign;
        private System.Windows.Forms.PictureBox pictureBox1;
        private System.Windows.Forms.PictureBox pictureBox2;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer layout. It also wires the behaviour: button1 starts the search, the text boxes'
        /// Leave events truncate and revalidate, the combos revalidate on change, buttonSign starts
        /// disabled and buttonFNac hidden.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(FormElecciones));
            this.button1 = new System.Windows.Forms.Button();
            this.label1 = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.label3 = new System.Windows.Forms.Label();
            this.label4 = new System.Windows.Forms.Label();
            this.label5 = new System.Windows.Forms.Label();
            this.label6 = new System.Windows.Forms.Label();
            this.panel1 = new System.Windows.Forms.Panel();
            this.label12 = new System.Windows.Forms.Label();
            this.buttonFNac = new System.Windows.Forms.Button();
            this.textBoxID = new System.Windows.Forms.TextBox();
            this.comboBoxTipoID = new System.Windows.Forms.ComboBox();
            this.textBoxFNac = new System.Windows.Forms.TextBox();
            this.textBoxApellido2 = new System.Windows.Forms.TextBox();
            this.textBoxApellido1 = new System.Windows.Forms.TextBox();
            this.textBoxNombre = new System.Windows.Forms.TextBox();
            this.label7 = new System.Windows.Forms.Label();
            this.panel2 = new System.Windows.Forms.Panel();
            this.comboBoxCandidatura = new System.Windows.Forms.ComboBox();
            this.comboBoxcircunscripcionINE = new System.Windows.Forms.ComboBox();
            this.comboBoxtipoelecciones = new System.Windows.Forms.ComboBox();
            this.label8 = new System.Windows.Forms.Label();
            this.label11 = new System.Windows.Forms.Label();
            this.label10 = new System.Windows.Forms.Label();
            this.label9 = new System.Windows.Forms.Label();
            this.buttonSign = new System.Windows.Forms.Button();
            this.pictureBox2 = new System.Windows.Forms.PictureBox();
            this.pictureBox1 = new System.Windows.Forms.PictureBox();
            this.panel1.SuspendLayout();
            this.panel2.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox2)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).BeginInit();
            this.SuspendLayout();
            // 
            // button1
            // 
            this.button1.Location = new System.Drawing.Point(183, 89);
            this.button1.Name = "button1";
            this.button1.Size = new System.Drawing.Size(180, 31);
            this.button1.TabIndex = 0;
            this.button1.Text = "Buscar certificado";
            this.button1.UseVisualStyleBackColor = true;
            this.button1.Click += new System.EventHandler(this.button1_Click);
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Font = new System.Drawing.Font("Microsoft Sans Serif", 11F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Pixel);
            this.label1.Location = new System.Drawing.Point(15, 54);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(47, 13);
            this.label1.TabIndex = 99;
            this.label1.Text = "Nombre:";
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Font = new System.Drawing.Font("Microsoft Sans Serif", 11F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Pixel);
            this.label2.Location = new System.Drawing.Point(15, 80);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(78, 13);
            this.label2.TabIndex = 99;
            this.label2.Text = "Primer apellido:";
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Font = new System.Drawing.Font("Microsoft Sans Serif", 11F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Pixel);
            this.label3.Location = new System.Drawing.Point(15, 106);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(92, 13);
            this.label3.TabIndex = 99;
            this.label3.Text = "Segundo apellido:";
            // 
            // label4
            // 
            this.label4.AutoSize = true;
            this.label4.Font = new System.Drawing.Font("Microsoft Sans Serif", 11F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Pixel);
            this.label4.Location = new System.Drawing.Point(15, 132);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(109, 13);
            this.label4.TabIndex = 99;
            this.label4.Text = "Fecha de nacimiento:";
            // 
            // label5
            // 
            this.label5.AutoSize = true;
            this.label5.Font = new System.Drawing.Font("Microsoft Sans Serif", 11F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Pixel);
            this.label5.Location = new System.Drawing.Point(15, 159);
            this.label5.Name = "label5";
            this.label5.Size = new System.Drawing.Size(99, 13);
            this.label5.TabIndex = 99;
            this.label5.Text = "Tipo de documento";
            // 
            // label6
            // 
            this.label6.AutoSize = true;
            this.label6.Font = new System.Drawing.Font("Microsoft Sans Serif", 11F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Pixel);
            this.label6.Location = new System.Drawing.Point(15, 187);
            this.label6.Name = "label6";
            this.label6.Size = new System.Drawing.Size(89, 13);
            this.label6.TabIndex = 99;
            this.label6.Text = "ID de documento";
            // 
            // panel1
            // 
            this.panel1.Controls.Add(this.label12);
            this.panel1.Controls.Add(this.buttonFNac);
            this.panel1.Controls.Add(this.textBoxID);
            this.panel1.Controls.Add(this.comboBoxTipoID);
            this.panel1.Controls.Add(this.textBoxFNac);
            this.panel1.Controls.Add(this.textBoxApellido2);
            this.panel1.Controls.Add(this.textBoxApellido1);
            this.panel1.Controls.Add(this.textBoxNombre);
            this.panel1.Controls.Add(this.label1);
            this.panel1.Controls.Add(this.label7);
            this.panel1.Controls.Add(this.label6);
            this.panel1.Controls.Add(this.label2);
            this.panel1.Controls.Add(this.label5);
            this.panel1.Controls.Add(this.label3);
            this.panel1.Controls.Add(this.label4);
            this.panel1.Location = new System.Drawing.Point(24, 138);
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size(494, 226);
            this.panel1.TabIndex = 3;
            // 
            // label12
            // 
            this.label12.AutoSize = true;
            this.label12.Location = new System.Drawing.Point(260, 132);
            this.label12.Name = "label12";
            this.label12.Size = new System.Drawing.Size(79, 13);
            this.label12.TabIndex = 99;
            this.label12.Text = "DD/MM/AAAA";
            // 
            // buttonFNac
            // 
            this.buttonFNac.Location = new System.Drawing.Point(386, 129);
            this.buttonFNac.Name = "buttonFNac";
            this.buttonFNac.Size = new System.Drawing.Size(35, 20);
            this.buttonFNac.TabIndex = 4;
            this.buttonFNac.Text = "...";
            this.buttonFNac.UseVisualStyleBackColor = true;
            this.buttonFNac.Visible = false;
            // 
            // textBoxID
            // 
            this.textBoxID.Location = new System.Drawing.Point(167, 184);
            this.textBoxID.Name = "textBoxID";
            this.textBoxID.Size = new System.Drawing.Size(210, 20);
            this.textBoxID.TabIndex = 7;
            this.textBoxID.Leave += new System.EventHandler(this.textBoxGeneric_Leave);
            // 
            // comboBoxTipoID
            // 
            this.comboBoxTipoID.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboBoxTipoID.FormattingEnabled = true;
            this.comboBoxTipoID.ItemHeight = 13;
            this.comboBoxTipoID.Items.AddRange(new object[] {
            "NIF",
            "NIE"});
            this.comboBoxTipoID.Location = new System.Drawing.Point(167, 156);
            this.comboBoxTipoID.Name = "comboBoxTipoID";
            this.comboBoxTipoID.Size = new System.Drawing.Size(116, 21);
            this.comboBoxTipoID.TabIndex = 3;
            this.comboBoxTipoID.SelectedIndexChanged += new System.EventHandler(this.comboBoxGeneric_SelectedIndexChanged);
            // 
            // textBoxFNac
            // 
            this.textBoxFNac.Location = new System.Drawing.Point(167, 129);
            this.textBoxFNac.Name = "textBoxFNac";
            this.textBoxFNac.Size = new System.Drawing.Size(87, 20);
            this.textBoxFNac.TabIndex = 5;
            this.textBoxFNac.Leave += new System.EventHandler(this.textBoxFNac_Leave);
            // 
            // textBoxApellido2
            // 
            this.textBoxApellido2.Location = new System.Drawing.Point(167, 103);
            this.textBoxApellido2.Name = "textBoxApellido2";
            this.textBoxApellido2.Size = new System.Drawing.Size(210, 20);
            this.textBoxApellido2.TabIndex = 3;
            this.textBoxApellido2.Leave += new System.EventHandler(this.textBoxGeneric_Leave);
            // 
            // textBoxApellido1
            // 
            this.textBoxApellido1.Location = new System.Drawing.Point(167, 77);
            this.textBoxApellido1.Name = "textBoxApellido1";
            this.textBoxApellido1.Size = new System.Drawing.Size(210, 20);
            this.textBoxApellido1.TabIndex = 2;
            this.textBoxApellido1.Leave += new System.EventHandler(this.textBoxGeneric_Leave);
            // 
            // textBoxNombre
            // 
            this.textBoxNombre.Location = new System.Drawing.Point(167, 51);
            this.textBoxNombre.Name = "textBoxNombre";
            this.textBoxNombre.Size = new System.Drawing.Size(210, 20);
            this.textBoxNombre.TabIndex = 1;
            this.textBoxNombre.Leave += new System.EventHandler(this.textBoxGeneric_Leave);
            // 
            // label7
            // 
            this.label7.AutoSize = true;
            this.label7.Font = new System.Drawing.Font("Microsoft Sans Serif", 13F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Pixel);
            this.label7.Location = new System.Drawing.Point(15, 15);
            this.label7.Name = "label7";
            this.label7.Size = new System.Drawing.Size(131, 16);
            this.label7.TabIndex = 99;
            this.label7.Text = "Datos personales";
            // 
            // panel2
            // 
            this.panel2.Controls.Add(this.comboBoxCandidatura);
            this.panel2.Controls.Add(this.comboBoxcircunscripcionINE);
            this.panel2.Controls.Add(this.comboBoxtipoelecciones);
            this.panel2.Controls.Add(this.label8);
            this.panel2.Controls.Add(this.label11);
            this.panel2.Controls.Add(this.label10);
            this.panel2.Controls.Add(this.label9);
            this.panel2.Location = new System.Drawing.Point(24, 370);
            this.panel2.Name = "panel2";
            this.panel2.Size = new System.Drawing.Size(493, 151);
            this.panel2.TabIndex = 4;
            // 
            // comboBoxCandidatura
            // 
            this.comboBoxCandidatura.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboBoxCandidatura.FormattingEnabled = true;
            this.comboBoxCandidatura.ItemHeight = 13;
            this.comboBoxCandidatura.Location = new System.Drawing.Point(167, 102);
            this.comboBoxCandidatura.Name = "comboBoxCandidatura";
            this.comboBoxCandidatura.Size = new System.Drawing.Size(210, 21);
            this.comboBoxCandidatura.TabIndex = 10;
            this.comboBoxCandidatura.SelectedIndexChanged += new System.EventHandler(this.comboBoxGeneric_SelectedIndexChanged);
            // 
            // comboBoxcircunscripcionINE
            // 
            this.comboBoxcircunscripcionINE.AutoCompleteMode = System.Windows.Forms.AutoCompleteMode.Append;
            this.comboBoxcircunscripcionINE.AutoCompleteSource = System.Windows.Forms.AutoCompleteSource.ListItems;
            this.comboBoxcircunscripcionINE.FormattingEnabled = true;
            this.comboBoxcircunscripcionINE.ItemHeight = 13;
            this.comboBoxcircunscripcionINE.Location = new System.Drawing.Point(167, 73);
            this.comboBoxcircunscripcionINE.Name = "comboBoxcircunscripcionINE";
            this.comboBoxcircunscripcionINE.Size = new System.Drawing.Size(210, 21);
            this.comboBoxcircunscripcionINE.TabIndex = 9;
            this.comboBoxcircunscripcionINE.SelectedIndexChanged += new System.EventHandler(this.comboBoxGeneric_SelectedIndexChanged);
            this.comboBoxcircunscripcionINE.Leave += new System.EventHandler(this.comboBoxcircunscripcionINE_Leave);
            // 
            // comboBoxtipoelecciones
            // 
            this.comboBoxtipoelecciones.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboBoxtipoelecciones.FormattingEnabled = true;
            this.comboBoxtipoelecciones.ItemHeight = 13;
            this.comboBoxtipoelecciones.Location = new System.Drawing.Point(167, 42);
            this.comboBoxtipoelecciones.Name = "comboBoxtipoelecciones";
            this.comboBoxtipoelecciones.Size = new System.Drawing.Size(210, 21);
            this.comboBoxtipoelecciones.TabIndex = 8;
            this.comboBoxtipoelecciones.SelectedIndexChanged += new System.EventHandler(this.comboBoxGeneric_SelectedIndexChanged);
            // 
            // label8
            // 
            this.label8.AutoSize = true;
            this.label8.Font = new System.Drawing.Font("Microsoft Sans Serif", 13F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Pixel);
            this.label8.Location = new System.Drawing.Point(15, 15);
            this.label8.Name = "label8";
            this.label8.Size = new System.Drawing.Size(131, 16);
            this.label8.TabIndex = 99;
            this.label8.Text = "Datos electorales";
            // 
            // label11
            // 
            this.label11.AutoSize = true;
            this.label11.Font = new System.Drawing.Font("Microsoft Sans Serif", 11F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Pixel);
            this.label11.Location = new System.Drawing.Point(15, 105);
            this.label11.Name = "label11";
            this.label11.Size = new System.Drawing.Size(132, 13);
            this.label11.TabIndex = 99;
            this.label11.Text = "Nombre de la candidatura:";
            // 
            // label10
            // 
            this.label10.AutoSize = true;
            this.label10.Font = new System.Drawing.Font("Microsoft Sans Serif", 11F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Pixel);
            this.label10.Location = new System.Drawing.Point(15, 76);
            this.label10.Name = "label10";
            this.label10.Size = new System.Drawing.Size(82, 13);
            this.label10.TabIndex = 99;
            this.label10.Text = "Circunscripción:";
            // 
            // label9
            // 
            this.label9.AutoSize = true;
            this.label9.Font = new System.Drawing.Font("Microsoft Sans Serif", 11F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Pixel);
            this.label9.Location = new System.Drawing.Point(15, 45);
            this.label9.Name = "label9";
            this.label9.Size = new System.Drawing.Size(100, 13);
            this.label9.TabIndex = 99;
            this.label9.Text = "Tipo de elecciones:";
            // 
            // buttonSign
            // 
            this.buttonSign.Enabled = false;
            this.buttonSign.Location = new System.Drawing.Point(191, 537);
            this.buttonSign.Name = "buttonSign";
            this.buttonSign.Size = new System.Drawing.Size(186, 23);
            this.buttonSign.TabIndex = 5;
            this.buttonSign.Text = "Firmar";
            this.buttonSign.UseVisualStyleBackColor = true;
            this.buttonSign.Click += new System.EventHandler(this.buttonSign_Click);
            // 
            // pictureBox2
            // 
            this.pictureBox2.Cursor = System.Windows.Forms.Cursors.Hand;
            this.pictureBox2.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.pictureBox2.Image = global::BrivoNia.Properties.Resources.pie;
            this.pictureBox2.Location = new System.Drawing.Point(0, 577);
            this.pictureBox2.Name = "pictureBox2";
            this.pictureBox2.Size = new System.Drawing.Size(549, 19);
            this.pictureBox2.TabIndex = 8;
            this.pictureBox2.TabStop = false;
            this.pictureBox2.Click += new System.EventHandler(this.pictureBox2_Click);
            // 
            // pictureBox1
            // 
            this.pictureBox1.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(39)))), ((int)(((byte)(83)))), ((int)(((byte)(158)))));
            this.pictureBox1.Dock = System.Windows.Forms.DockStyle.Top;
            this.pictureBox1.Image = global::BrivoNia.Properties.Resources.logo_MelrotorSignEvalo;
            this.pictureBox1.Location = new System.Drawing.Point(0, 0);
            this.pictureBox1.Name = "pictureBox1";
            this.pictureBox1.Size = new System.Drawing.Size(549, 68);
            this.pictureBox1.TabIndex = 6;
            this.pictureBox1.TabStop = false;
            // 
            // FormElecciones
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(549, 596);
            this.Controls.Add(this.pictureBox2);
            this.Controls.Add(this.pictureBox1);
            this.Controls.Add(this.buttonSign);
            this.Controls.Add(this.panel2);
            this.Controls.Add(this.panel1);
            this.Controls.Add(this.button1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.Name = "FormElecciones";
            this.Text = "MelrotorSign BrivoNia";
            this.panel1.ResumeLayout(false);
            this.panel1.PerformLayout();
            this.panel2.ResumeLayout(false);
            this.panel2.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox2)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).EndInit();
            this.ResumeLayout(false);

        }

        #region "codigo"
        public FormElecciones()
        {
            InitializeComponent();

            string version = Assembly.GetExecutingAssembly().GetName().Version.ToString();
            string[] v = version.Split('.');
            this.Text = Text + " v"+v[0]+"."+v[1];

            // Both data panels stay disabled until button1_Click has found a usable certificate.
            panel1.Enabled = false;
            panel2.Enabled = false;
            comboBoxtipoelecciones.Items.AddRange(tipoElecciones.ToArray());

            // Errors from the preselection are swallowed so the form still opens.
            try {
                comboBoxtipoelecciones.SelectedItem = "CONGRESO Y SENADO";
            } catch {
            }

            // Sorted with "Circunscripción Nacional" moved to the front; the combo is filled from
            // circtmp, which is sorted again below.
            codigosINE.Sort();
            if(codigosINE.Contains("Circunscripción Nacional"))
            {
                codigosINE.Remove("Circunscripción Nacional");
                codigosINE.Insert(0,"Circunscripción Nacional");
            }
            List<string> circtmp = new List<string>();
            // Keeps each constituency that has candidacies in Program.partidosCircunscripcion and
            // whose name is also in codigosINE.
            foreach (KeyValuePair<string, List<string>> kp in Program.partidosCircunscripcion)
            {
                if (codigosINE.Contains(kp.Key))
                {
                    circtmp.Add(kp.Key);
                }
            }

            circtmp.Sort ();
            comboBoxcircunscripcionINE.Items.AddRange(circtmp.ToArray());

            // Sorts the shared Program.partidos list in place. This full list is what
            // comboBoxCandidatura offers until a constituency is chosen and UpdateCandidaturas
            // replaces it with that constituency's candidacies.
            Program.partidos.Sort();
            comboBoxCandidatura.Items.AddRange(Program.partidos.ToArray());

            // load settings
            Configuration configuration;
            // Each saved default below is applied in its own try block, so a failure in one leaves
            // the others applied. A Lock flag disables its combo so the user can't change the
            // default. The constituency goes last because its change event reloads the candidacy
            // list.
            configuration = BrivoNia.Properties.Settings.Default.Configuration;

            try
            {
                if(configuration.DefaultCandidatura != null)
                {
                    comboBoxCandidatura.SelectedItem = configuration.DefaultCandidatura;
                    if (configuration.LockCandidatura)
                    {
                        comboBoxCandidatura.Enabled = false;
                    }
                }

            } catch {
            }

            try
            {
                if (configuration.DefaultElecciones != null)
                {
                    comboBoxtipoelecciones.SelectedItem = configuration.DefaultElecciones;
                    if (configuration.LockElecciones)
                    {
                        comboBoxtipoelecciones.Enabled = false;
                    }
                }
            } catch {
            }


            try
            {
                if (configuration.DefaultINE != null)
                {
                    // Selecting a constituency raises SelectedIndexChanged, which refills
                    // comboBoxCandidatura and keeps the chosen candidacy when it runs there.
                    comboBoxcircunscripcionINE.SelectedItem = configuration.DefaultINE;
                    
                    if (configuration.LockINE)
                    {
                        comboBoxcircunscripcionINE.Enabled = false;
                    }
                }
            }
            catch { 
            }
        }

        /// <summary>
        /// Runs once per successful search: on success it enables the panels, disables this button,
        /// copies the certificate's data into the form and stores certSelected.
        /// </summary>
        private void button1_Click(object sender, EventArgs e)
        {
            // The prompt blocks until dismissed, so the user can insert a card before the store is
            // read.
            MessageBox.Show("Introduzca su DNIe o certificado equivalente.");

            X509Certificate2 cert = null;
            Firmante f;
            
            if (!SearchCertificate(ref cert, ref certChain, out f))
            {
                MessageBox.Show("No se pudo encontrar un certificado válido.");
                return;
            }

            if (f != null)
            {
                panel1.Enabled = true;
                panel2.Enabled = true;
                button1.Enabled = false;

                if (f.nombre != null)
                {
                    // Uses the same 20 and 25 character limits as textBoxGeneric_Leave and
                    // buttonSign_Click.
                    textBoxNombre.Text = TruncateString(f.nombre, 20);
                }
                if (f.apellido1 != null)
                {
                    textBoxApellido1.Text = TruncateString(f.apellido1, 25);
                }
                if (f.apellido2 != null)
                {
                    textBoxApellido2.Text = TruncateString(f.apellido2, 25);
                }
                // An ID taken from the certificate becomes read-only, and its type is selected by
                // the enum's index.
                if (f.ID != null)
                {
                    textBoxID.Text = f.ID;
                    textBoxID.ReadOnly = true;
                    comboBoxTipoID.SelectedIndex = (int)f.tipoId;
                }
                // A birth date taken from the certificate can't be edited either.
                if (f.fnac != null)
                {
                    textBoxFNac.Text = f.fnac;
                    textBoxFNac.Enabled = false;
                    buttonFNac.Enabled = false;
                }
                certSelected = cert;
                // The sign button is re-evaluated because the fields were just filled in by code.
                UpdateDoIt();
            }
        }

        /// <summary>
        /// Reads the CurrentUser "MY" store and keeps certificates with a private key. For each one
        /// it builds a chain, hashes the root and, when goodSHA1Certs knows the root, runs that
        /// type's check. With one accepted certificate it is chosen directly, and with several the
        /// user picks one. The ref and out parameters get the chosen certificate, chain and
        /// Firmante only when true is returned.
        /// </summary>
        private bool SearchCertificate(ref X509Certificate2 x509out, ref List<X509Certificate> x509chain, out Firmante firmante)
        {
            firmante = null;

            List<Combo> x509possible = new List<Combo>();

            X509Store store = new X509Store("MY", StoreLocation.CurrentUser);
            // OpenExistingOnly makes Open fail rather than create the store when it doesn't exist.
            store.Open(OpenFlags.OpenExistingOnly);
            X509Certificate2Collection certs = new X509Certificate2Collection();
            certs.AddRange(store.Certificates);
            store.Close();

            X509Certificate2Collection certs_with_key = new X509Certificate2Collection();

            foreach (X509Certificate2 cert in certs)
            {
                // debe tener llave privada
                if (cert.HasPrivateKey)
                {
                    certs_with_key.Add(cert);
                }
            }

            // An empty store ends the search at once.
            if (certs.Count == 0)
            {
                return false;
            }

            foreach (X509Certificate2 cert in certs_with_key)
            {
                // procesar
                X509Chain chain = new X509Chain(false);

                // Only an untrusted root is allowed, since the root's SHA-1 being a key of
                // goodSHA1Certs decides the trust; any other verification error, such as a bad
                // signature or an expired certificate, rejects the certificate. Revocation is not
                // checked.
                chain.ChainPolicy.VerificationFlags = X509VerificationFlags.AllowUnknownCertificateAuthority ;
                chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                chain.ChainPolicy.RevocationFlag = X509RevocationFlag.EndCertificateOnly;
                // Limits the time the chain engine may spend on network retrieval to five seconds
                // per chain.
                chain.ChainPolicy.UrlRetrievalTimeout = new TimeSpan(0, 0, 5);

                // A chain that fails to build skips only this certificate; the loop goes on with
                // the next.
                if (!chain.Build(cert))
                {
                    continue;
                }

                // El ChainElements sera de la siguiente forma:
                // El certificado raiz es el ultimo en ser iterado de la collecion de certificados
                // El indice del raiz en la coleccion de certificados es: chain.ChainElements.Count-1

                X509Certificate x509rootCandidate = null;
                if (chain.ChainElements.Count > 0)
                {
                    x509rootCandidate = X509_MS2BC(chain.ChainElements[chain.ChainElements.Count - 1].Certificate);
                }
                if(x509rootCandidate == null)
                {
                    return false;
                }

                // Digest bytes 0x0A 0xFF become "0AFF" from ToHex and "0aff" after lowercasing,
                // the form of the goodSHA1Certs keys.
                IDigest digRoot = DigestUtilities.GetDigest("SHA-1");
                byte[] rootArray = x509rootCandidate.GetEncoded();
                digRoot.BlockUpdate(rootArray, 0, rootArray.Length);
                byte[] digestRoot = new byte[digRoot.GetDigestSize()];
                digRoot.DoFinal(digestRoot, 0);
                string hash = ToHex(digestRoot).ToLowerInvariant();

                if(goodSHA1Certs.ContainsKey(hash))
                {
                    Combo aux = new Combo();
                    // Element 0 is the end certificate, the one that was passed to Build.
                    aux.x509out = chain.ChainElements[0].Certificate;
                    X509Certificate x509bc = X509_MS2BC(aux.x509out);

                    // The Bouncy Castle copy keeps the chain order, so index 1 is the end
                    // certificate's issuer, which the Izenpe case passes on.
                    foreach (X509ChainElement ce in chain.ChainElements)
                    {
                        aux.x509chain.Add(X509_MS2BC(ce.Certificate));
                    }

                    switch (goodSHA1Certs[hash])
                    {
                        case CertType.DNIe:

                            if(checkDNIe(x509bc, ref aux.firmante)) 
                            {
                                x509possible.Add(aux);
                            }

                            break;
                        case CertType.FNMT:
                            if(checkFNMT(x509bc, ref aux.firmante))
                            {
                                x509possible.Add(aux);
                            }

                            break;
                        case CertType.ACCV:
                            if(checkACCV(x509bc, ref aux.firmante))
                            {
                                x509possible.Add(aux);
                            }

                            break;
                        case CertType.Izenpe:
                            if (checkIzenpe(x509bc, ref aux.firmante, aux.x509chain[1]))
                            {
                                x509possible.Add(aux);
                            }
                            break;
                    }
                }
            }

            Combo res = null;

            if (x509possible.Count > 1)
            {
                // Several accepted certificates are offered in the system selection dialog,
                // limited to a single choice.
                X509Certificate2Collection elegirCertificados = new X509Certificate2Collection();
                foreach (Combo combo in x509possible)
                {
                    elegirCertificados.Add(combo.x509out);
                }

                X509Certificate2Collection cres = X509Certificate2UI.SelectFromCollection(elegirCertificados, "Certificados", "Selecciona un certificado", X509SelectionFlag.SingleSelection, this.Handle);

                // Cancelling the dialog returns an empty collection, which ends the search without
                // a result.
                if (cres.Count == 0)
                {
                    return false;
                }
                else
                {
                    // The dialog returns its own certificate objects, so the pick is matched back
                    // to its Combo by comparing raw DER bytes.
                    foreach (Combo combo in x509possible)
                    {
                        if (CompareArray(combo.x509out.RawData, cres[0].RawData))
                        {
                            res = combo;
                            break;
                        }
                    }
                }
            }
            else if (x509possible.Count == 1)
            {
                res = x509possible[0];
            }

            if (res != null)
            {
                firmante = res.firmante;
                x509chain = res.x509chain;
                x509out = res.x509out;
                if (firmante.apellidos_parsed)
                {
                    MessageBox.Show("La aplicación ha deducido la separación de sus apellidos.\nCompruebe en los campos de texto que los datos obtenidos son correctos.");
                }
                return true;
            }

            return false;
        }

        /// <summary>
        /// Accepts the certificate only if it carries the non-critical extension
        /// 1.3.6.1.4.1.5734.1.33. Then it reads the first directoryName subject alternative name
        /// that parses, taking the four attributes below it as name, both surnames and ID. A parsed
        /// name missing any of the four rejects the certificate without trying later alternative
        /// names. A name whose parsing throws moves on to the next one.
        /// </summary>
        private bool checkFNMT(X509Certificate cert, ref Firmante firmante)
        {
            ISet nonCriticalOids = cert.GetNonCriticalExtensionOids();
            if (!nonCriticalOids.Contains("1.3.6.1.4.1.5734.1.33"))
            {
                return false;
            }

            ICollection altNames = cert.GetSubjectAlternativeNames();
            if (altNames == null)
            {
                return false;
            }

            foreach (object altName in altNames)
            {
                // Bouncy Castle returns each alternative name as a two-item list of GeneralName
                // tag and value.
                ArrayList entry = altName as ArrayList;
                // solo directoryName
                if (entry == null || entry.Count < 2 || !(entry[0] is int) || (int)entry[0] != GeneralName.DirectoryName)
                {
                    continue;
                }

                try
                {
                    // Bouncy Castle gives the directoryName as its string form, which X509Name
                    // parses back into attributes.
                    X509Name name = new X509Name((string)entry[1]);
                    int id = 0;
                    firmante = new Firmante();
                    foreach (DerObjectIdentifier oid in name.GetOidList())
                    {
                        string dato = (string)name.GetValueList(oid)[0];
                        switch (oid.Id)
                        {
                            case "1.3.6.1.4.1.5734.1.1":
                                firmante.nombre = dato;
                                ++id;
                                break;
                            case "1.3.6.1.4.1.5734.1.2":
                                firmante.apellido1 = dato;
                                ++id;
                                break;
                            case "1.3.6.1.4.1.5734.1.3":
                                firmante.apellido2 = dato;
                                ++id;
                                break;
                            case "1.3.6.1.4.1.5734.1.4":
                                // The ID is normalised and its control letter is recomputed by
                                // CorrigeDNI.
                                firmante.ID = CorrigeDNI(dato);
                                ++id;
                                break;
                            default:
                                break;
                        }
                    }

                    // id counts matched attributes, so fewer than four means some of the data is
                    // missing.
                    if (id < 4)
                    {
                        firmante = null;
                        return false;
                    }
                    return true;
                }
                catch
                {
                }
            }

            return false;
        }

        /// <summary>
        /// Normalises an ID text by taking the first run of an optional X/Y/Z, digits and an
        /// optional letter, dropping any given letter and appending the control letter computed
        /// from letraNIF. For a DNI, "12345678z" gives 12345678 % 23 = 14, letraNIF[14] = 'Z', so
        /// "12345678Z". "1234567" is padded to eight digits: 1234567 % 23 = 19, so "01234567L".
        /// </summary>
        private string CorrigeDNI(string value)
        {
            int nif = -1;
            Regex numRegEx = new Regex(@"([XYZxyz]?)([0-9]+)([a-zA-Z])?", RegexOptions.Compiled);

            Match matchSeleccionado = numRegEx.Match(value);

            // Text without any digit doesn't match, so null is returned and the ID stays empty.
            if (matchSeleccionado.Captures.Count < 1) { return null; }

            string numero = matchSeleccionado.Groups[2].Captures[0].Value;
            string prefijo = matchSeleccionado.Groups[1].Value.ToUpperInvariant();

            // A digit run too long for int fails TryParse, which also returns null.
            if (!int.TryParse(numero, out nif)) { return null; }

            // A foreign resident's NIE keeps its letter, which counts as 0, 1 or 2 (X, Y, Z) before
            // the number for the control letter: "Y1234567" gives 11234567 % 23 = 10, "Y1234567X".
            if (prefijo != "")
            {
                return prefijo + String.Format("{0:0000000}", nif) + letraNIF[(int)(("XYZ".IndexOf(prefijo) * 10000000L + nif) % letraNIF.Length)];
            }

            return String.Format("{0:00000000}", nif) + letraNIF[(nif % letraNIF.Length)];
        }

        /// <summary>
        /// The 23 control letters indexed by the remainder mod 23; their order defines every
        /// computed letter.
        /// </summary>
        private string letraNIF = "TRWAGMYFPDXBNJZSQVHLCKE";


        /// <summary>
        /// Requires key usage bit 1 (nonRepudiation in RFC 5280 order). Then it reads an optional
        /// birth date from the SubjectDirectoryAttributes extension. From the subject it takes
        /// serialNumber (ID), givenName, surname and commonName, all four being required. The
        /// second surname is cut from the commonName. Any exception rejects the certificate with a
        /// null firmante.
        /// </summary>
        private bool checkDNIe(X509Certificate cert, ref Firmante firmante)
        {
            try
            {
                // debe permitir el no repudio
                bool[] keyUsage = cert.GetKeyUsage();
                // A certificate without a key usage extension makes GetKeyUsage return null, and
                // the exception from indexing it is caught by the outer catch.
                if (!keyUsage[1])
                {
                    return false;
                }

                firmante = new Firmante();

                ISet nonCriticalOids = cert.GetNonCriticalExtensionOids();
                DerObjectIdentifier piOidH = X509Extensions.SubjectDirectoryAttributes;
                if (nonCriticalOids.Contains(piOidH.Id))
                {
                    // The extension value is an octet string holding a DER SEQUENCE of attributes,
                    // each decoded into a Cms Attribute keyed by type.
                    object derobj = cert.GetExtensionValue(piOidH);
                    if (derobj is Asn1OctetString)
                    {
                        Asn1OctetString valuer = (Asn1OctetString)derobj;
                        byte[] derOctets = valuer.GetOctets();
                        Asn1InputStream inStream = new Asn1InputStream(derOctets);
                        Asn1Object attrHashtable = inStream.ReadObject();
                        System.Collections.Hashtable attrs = new System.Collections.Hashtable();
                        foreach (Asn1Object derObject in (Asn1Sequence)attrHashtable)
                        {
                            Org.BouncyCastle.Asn1.Cms.Attribute attr = new Org.BouncyCastle.Asn1.Cms.Attribute((Asn1Sequence)derObject);
                            // Hashtable.Add throws on a repeated attribute type, which rejects the
                            // whole certificate through the outer catch.
                            attrs.Add(attr.AttrType, attr);
                        }
                        AttributeTable attrTable = new AttributeTable(attrs);
                        inStream.Close();

                        DerObjectIdentifier fNacDerId = X509Name.DateOfBirth;
                        if (attrTable.ToHashtable().ContainsKey(fNacDerId))
                        {
                            Asn1Set asn1Set = attrTable[fNacDerId].AttrValues;
                            // The first value is cast to GeneralizedTime; any other time encoding
                            // throws and rejects the certificate.
                            DerGeneralizedTime time = (DerGeneralizedTime)asn1Set[0];
                            DateTime fnac = time.ToDateTime();
                            // Stored as dd/MM/yyyy, the same format the text box and
                            // GetCalendarDate use.
                            firmante.fnac = fnac.ToString("dd/MM/yyyy");
                        }
                    }
                }

                X509Name subject = cert.SubjectDN;
                int id = 0;
                string nombreCompleto = null;
                // Each subject attribute counts once per occurrence in id.
                foreach (DerObjectIdentifier ad in subject.GetOidList())
                {
                    IList valores = subject.GetValueList(ad);
                    string dato = (string)valores[0];
                    switch (ad.Id)
                    {
                        case "2.5.4.5":
                            firmante.ID = CorrigeDNI(dato);
                            ++id;
                            break;
                        case "2.5.4.42":
                            firmante.nombre = dato;
                            ++id;
                            break;
                        case "2.5.4.4":
                            firmante.apellido1 = dato;
                            ++id;
                            break;
                        case "2.5.4.3":
                            nombreCompleto = dato;
                            ++id;
                            break;
                        default:
                            break;
                    }
                }

                if (id < 4)
                {
                    firmante = null;
                    return false;
                }

                // El segundo apellido se toma del CN, tras el primer apellido
                try
                {
                    // With commonName "XXX YYY, ZZZ" and surname "XXX", apellidos is "XXX YYY",
                    // pos is 0 and the text after five characters trims to "YYY". If the first
                    // surname isn't found, apellido2 stays null for the user to type.
                    string apellidos = nombreCompleto.Split(',')[0];
                    int pos = apellidos.IndexOf(firmante.apellido1);
                    if (pos >= 0 && apellidos.Length > pos + firmante.apellido1.Length)
                    {
                        firmante.apellido2 = apellidos.Substring(pos + firmante.apellido1.Length).Trim();
                    }
                }
                catch
                {
                }
                return true;
            }
            catch
            {
            }
            firmante = null;
            return false;
        }

        /// <summary>
        /// Accepts the certificate only if one of its policies lies in the 1.3.6.1.4.1.8149.3.6 or
        /// 1.3.6.1.4.1.8149.3.7 subtree. Then it reads the first directoryName alternative name
        /// that parses, taking the three names from its commonName and the ID from its UID
        /// attribute. Both are needed.
        /// </summary>
        private bool checkACCV(X509Certificate cert, ref Firmante firmante)
        {
            try
            {
                // A certificate without the CertificatePolicies extension throws here and is
                // rejected by the outer catch.
                Asn1Sequence policies = Asn1Sequence.GetInstance(Org.BouncyCastle.X509.Extension.X509ExtensionUtilities.FromExtensionValue(cert.GetExtensionValue(X509Extensions.CertificatePolicies)));
                bool politicaValida = false;
                foreach (object o in policies)
                {
                    PolicyInformation policy = PolicyInformation.GetInstance(o);
                    string piId = policy.PolicyIdentifier.Id;
                    if (inSubtree(piId, "1.3.6.1.4.1.8149.3.6") || inSubtree(piId, "1.3.6.1.4.1.8149.3.7"))
                    {
                        politicaValida = true;
                        break;
                    }
                }

                if (!politicaValida)
                {
                    return false;
                }

                ICollection altNames = cert.GetSubjectAlternativeNames();
                if (altNames == null)
                {
                    return false;
                }

                foreach (object altName in altNames)
                {
                    ArrayList entry = altName as ArrayList;
                    // solo directoryName
                    if (entry == null || entry.Count < 2 || !(entry[0] is int) || (int)entry[0] != GeneralName.DirectoryName)
                    {
                        continue;
                    }

                    try
                    {
                        X509Name name = new X509Name((string)entry[1]);
                        int id = 0;
                        firmante = new Firmante();
                        foreach (DerObjectIdentifier oid in name.GetOidList())
                        {
                            string dato = (string)name.GetValueList(oid)[0];
                            switch (oid.Id)
                            {
                                case "2.5.4.3":
                                    {
                                        // nombre|apellido1|apellido2
                                        string[] partes = dato.Split('|');
                                        // "N|A1|A2" fills the three fields. Fewer than three parts
                                        // leave the commonName uncounted, so id stays below 2 and
                                        // the certificate is rejected.
                                        if (partes.Length < 3)
                                        {
                                            break;
                                        }
                                        firmante.nombre = partes[0];
                                        firmante.apellido1 = partes[1];
                                        firmante.apellido2 = partes[2];
                                        ++id;
                                        break;
                                    }
                                case "0.9.2342.19200300.100.1.1":
                                    firmante.ID = CorrigeDNI(dato);
                                    ++id;
                                    break;
                                default:
                                    break;
                            }
                        }

                        if (id < 2)
                        {
                            firmante = null;
                            return false;
                        }
                        return true;
                    }
                    catch
                    {
                    }
                }

                return false;
            }
            catch
            {
            }
            firmante = null;
            return false;
        }

        /// <summary>
        /// emisor is the end certificate's issuer.
        /// </summary>
        private bool checkIzenpe(X509Certificate cert, ref Firmante firmante, X509Certificate emisor)
        {
            try
            {
                // Comprueba la cadena
                byte[] hashCertificadoEmisor = DigestUtilities.CalculateDigest("SHA1", emisor.GetEncoded());
                if (Convert.ToBase64String(hashCertificadoEmisor) != "ucqwDkE4Bqo/6jpbKPm7OefvFQo=")
                {
                    return false;
                }

                firmante = new Firmante();
                X509Name subject = cert.SubjectDN;
                // Obtiene el nombre
                int id = 0;
                String apellidos = null;
                IList values = subject.GetOidList();
                foreach (DerObjectIdentifier ad in values)
                {
                    IList valores = subject.GetValueList(ad);
                    string dato = (string)valores[0];
                    switch (ad.Id)
                    {
                        case "2.5.4.5":
                            firmante.ID = CorrigeDNI(dato);
                            ++id;
                            break;
                        case "2.5.4.42":
                            firmante.nombre = dato;
                            ++id;
                            break;
                        case "2.5.4.4":
                            // surname and commonName both write apellidos, so whichever comes
                            // later in the subject's attribute order is the one split.
                            apellidos = dato;
                            ++id;
                            break;
                        case "2.5.4.3":
                            apellidos = dato;
                            ++id;
                            break;
                        default:
                            break;
                    }
                }

                // Obtiene los apellidos
                string[] apellidosSeparados;

                apellidosSeparados = ParseApellidos.Parse(apellidos);
                firmante.apellido1 = apellidosSeparados[0];
                firmante.apellido2 = apellidosSeparados[1];
                firmante.apellidos_parsed = true;

                ISet nonCriticalOids = cert.GetNonCriticalExtensionOids();
                DerObjectIdentifier piOidH = X509Extensions.SubjectDirectoryAttributes;
                // Without directory attributes the birth date stays empty for the user to type,
                // and the certificate is still accepted.
                if (!nonCriticalOids.Contains(piOidH.Id))
                {
                    return true;
                }

                object derobj = cert.GetExtensionValue(piOidH);
                if (derobj is Asn1OctetString)
                {
                    Asn1OctetString valuer = (Asn1OctetString)derobj;
                    byte[] derOctets = valuer.GetOctets();
                    Asn1InputStream inStream = new Asn1InputStream(derOctets);
                    Asn1Object attrHashtable = inStream.ReadObject();
                    System.Collections.Hashtable attrs = new System.Collections.Hashtable();
                    foreach (Asn1Object derObject in (Asn1Sequence)attrHashtable)
                    {
                        Org.BouncyCastle.Asn1.Cms.Attribute attr = new Org.BouncyCastle.Asn1.Cms.Attribute((Asn1Sequence)derObject);
                        attrs.Add(attr.AttrType, attr);
                    }
                    AttributeTable attrTable = new AttributeTable(attrs);
                    inStream.Close();

                    DerObjectIdentifier fNacDerId = X509Name.DateOfBirth;
                    if (attrTable.ToHashtable().ContainsKey(fNacDerId))
                    {
                        Asn1Set asn1Set = attrTable[fNacDerId].AttrValues;
                        DerGeneralizedTime time = (DerGeneralizedTime)asn1Set[0];
                        DateTime fnac = time.ToDateTime();
                        firmante.fnac = fnac.ToString("dd/MM/yyyy");
                    }

                }
                return true;
            }
            catch
            {
            }
            firmante = null;
            return false;
        }

        private bool inSubtree(string piId, string subtree)
        {
            if (subtree == null) { return false; }
            if (piId == null) { return false; }
            if (subtree == piId) { return true; }
            if (piId.Length <= subtree.Length) { return false; }
            if (piId.Substring(0, subtree.Length) == subtree && piId[subtree.Length] == '.') { return true; }
            return false;
        }

        /// <summary>
        /// Re-parses the platform certificate's DER bytes as a Bouncy Castle certificate, whose API
        /// the check methods use to read extensions and names.
        /// </summary>
        private Org.BouncyCastle.X509.X509Certificate X509_MS2BC(X509Certificate2 certMS)
        {
            Org.BouncyCastle.X509.X509CertificateParser xCertificateParser = new Org.BouncyCastle.X509.X509CertificateParser();
            return xCertificateParser.ReadCertificate(certMS.GetRawCertData());
        }

        /// <summary>
        /// Each byte becomes two uppercase hex digits; callers lowercase the result when comparing
        /// with goodSHA1Certs.
        /// </summary>
        public static string ToHex(byte[] bytes)
        {
            StringBuilder output = new StringBuilder(bytes.Length);
            for (int bi = 0; bi < bytes.Length; bi++)
            {
                output.Append(bytes[bi].ToString("X2"));
            }
            return output.ToString();
        }

        /// <summary>
        /// Reads the first day, month and year triple separated by '/' or '-', so "7-3-1990" is 7
        /// March 1990. Any failure, such as no match or an impossible date, returns DateTime.Now.
        /// UpdateDoIt and textBoxFNac_Leave therefore treat today's date as "no valid date".
        /// </summary>
        private DateTime GetCalendarDate(string f)
        {
            try
            {
                Regex matcher = new Regex(@"([0-9]+)[/-]([0-9]+)[/-]([0-9]+)", RegexOptions.Compiled);
                Match m = matcher.Match(f);

                int d = int.Parse(m.Groups[1].Captures[0].Value);
                int M = int.Parse(m.Groups[2].Captures[0].Value);
                int y = int.Parse(m.Groups[3].Captures[0].Value);
                return new System.DateTime(y, M, d);
            }
            catch
            {

            }

            return System.DateTime.Now;
        }

        private void SetCalendar(DateTime d)
        {
            // Writes the date back in the dd/MM/yyyy form, with two-digit day and month, that
            // GetCalendarDate reads.
            textBoxFNac.Text = d.ToLocalTime().ToString("dd/MM/yyyy");
        }

        /// <summary>
        /// Set while textBoxFNac_Leave rewrites the text, so a nested Leave raised during that
        /// rewrite does nothing.
        /// </summary>
        private bool avoidReentry = false;

        private void textBoxFNac_Leave(object sender, EventArgs e)
         {

            if (!avoidReentry)
            {
                avoidReentry = true;
                DateTime dt = GetCalendarDate(textBoxFNac.Text);
                // A date that doesn't parse, or equals today, empties the field so the user has to
                // retype it.
                if (dt.Date == DateTime.Now.Date)
                {
                    textBoxFNac.Text = "";
                }
                else
                {
                    SetCalendar(GetCalendarDate(textBoxFNac.Text));
                }
                avoidReentry = false;
                UpdateDoIt();
            }
        }

        private void comboBoxGeneric_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Only a constituency change reloads the candidacy list; every combo change
            // revalidates.
            if (sender == comboBoxcircunscripcionINE)
            {
                UpdateCandidaturas();
            }
            UpdateDoIt();
        }

        /// <summary>
        /// The constituency combo is editable with autocomplete, so typed text is resolved to an
        /// entry when focus leaves it.
        /// </summary>
        private void comboBoxcircunscripcionINE_Leave(object sender, EventArgs e)
        {
            UpdateCandidaturas();
        }

        /// <summary>
        /// Reloads comboBoxCandidatura for the chosen constituency. It uses the selected item or,
        /// failing that, the entry best matching the typed text. With nothing selected and no text
        /// it just clears the list. The previous candidacy is selected again if the new list
        /// contains it, otherwise the combo stays unselected.
        /// </summary>
        private void UpdateCandidaturas()
        {
            if (comboBoxcircunscripcionINE.SelectedItem == null || !(comboBoxcircunscripcionINE.SelectedItem is string) || ((string)comboBoxcircunscripcionINE.SelectedItem) == "")
            {
                if (comboBoxcircunscripcionINE.Text == "")
                {
                    comboBoxCandidatura.Items.Clear();
                    return;
                }
            }

            object candidatura = comboBoxCandidatura.SelectedItem;
            comboBoxCandidatura.Items.Clear();

            bool updateItem = false;
            String k = (string)comboBoxcircunscripcionINE.SelectedItem;

            if (k == null || !Program.partidosCircunscripcion.ContainsKey(k))
            {
                k = getBestCoincidence(comboBoxcircunscripcionINE);
                updateItem = true;
            }

            if (k != null && Program.partidosCircunscripcion.ContainsKey(k))
            {
                if (updateItem)
                {
                    // Selecting the resolved entry raises SelectedIndexChanged, which can run this
                    // method again with a key that now matches directly.
                    comboBoxcircunscripcionINE.SelectedItem = k;
                }
                List<string> part = Program.partidosCircunscripcion[k];
                // Sorts the list held in Program.partidosCircunscripcion in place.
                part.Sort();
                comboBoxCandidatura.Items.Clear();
                comboBoxCandidatura.Items.AddRange(part.ToArray());
                comboBoxCandidatura.SelectedItem = candidatura;
            }
        }

        /// <summary>
        /// Scores each item by the length of its case-insensitive common prefix with the typed
        /// text, and the highest score wins. With items "Valencia/València" and "Valladolid",
        /// typing "vall" scores 3 and 4, so "Valladolid" is chosen. On a tie the earlier item wins,
        /// and with no common first letter null is returned.
        /// </summary>
        private string getBestCoincidence(ComboBox combo)
        {
            try
            {
                string text = combo.Text;
                string best = null;
                int score = 0;
                foreach (string item in combo.Items)
                {
                    int localscore = 0;
                    for (int i = 0; i < item.Length; ++i)
                    {
                        if (i >= text.Length || char.ToLowerInvariant(text[i]) != char.ToLowerInvariant(item[i]))
                        {
                            break;
                        }
                        ++localscore;
                    }
                    if (localscore > score)
                    {
                        best = item;
                        score = localscore;
                    }

                }

                return best;
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// Enables Firmar only when every personal field has text, the birth date parses to a day
        /// other than today, and all four combos have a non-empty selection.
        /// </summary>
        private void UpdateDoIt()
        {
            bool res = false;
            if (
                !IsEmpty(textBoxNombre.Text) &&
                !IsEmpty(textBoxApellido1.Text) &&
                !IsEmpty(textBoxApellido2.Text) &&
                !IsEmpty(textBoxFNac.Text) &&
                !GetCalendarDate(textBoxFNac.Text).Date.Equals(System.DateTime.Now.Date) &&
                !IsEmpty(textBoxID.Text) &&
                !IsEmpty(textBoxApellido1.Text) &&
                !BadCombo(comboBoxCandidatura) &&
                !BadCombo(comboBoxcircunscripcionINE) &&
                !BadCombo(comboBoxtipoelecciones) &&
                !BadCombo(comboBoxTipoID )
                )
            {
                res = true;
            }
            buttonSign.Enabled = res;
        }

        /// <summary>
        /// True when the combo has no selection or its selected item is null or an empty string;
        /// any exception while reading the item also counts as bad.
        /// </summary>
        private bool BadCombo(ComboBox comboBox)
        {
            if (comboBox.SelectedIndex == -1)
            {
                return true;
            }
            if (comboBox.SelectedIndex > comboBox.Items.Count)
            {
                return true;
            }

            try
            {
                object o = comboBox.Items[comboBox.SelectedIndex];
                if (o == null)
                {
                    return true;
                }

                if (o is string && (string)o == "")
                {
                    return true;
                }
            }
            catch
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Only null and "" count as empty, so a field holding spaces passes validation.
        /// </summary>
        private bool IsEmpty(string text)
        {
            if (text == null)
            {
                return true;
            }
            if (text == "")
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Applies the same 20 and 25 character limits as button1_Click and buttonSign_Click; the
        /// ID field isn't truncated.
        /// </summary>
        private void textBoxGeneric_Leave(object sender, EventArgs e)
        {
            if (sender.Equals(textBoxNombre))
            {
                textBoxNombre.Text = TruncateString(textBoxNombre.Text, 20);
            }
            else if (sender.Equals(textBoxApellido1))
            {
                textBoxApellido1.Text = TruncateString(textBoxApellido1.Text, 25);
            }
            else if (sender.Equals(textBoxApellido2))
            {
                textBoxApellido2.Text = TruncateString(textBoxApellido2.Text, 25);
            }
            UpdateDoIt();
        }

        private string TruncateString(string text, int length)
        {
            // Keeps the first length characters: a 22-character name cut to 20 loses its last two.
            if (text.Length > length)
            {
                return text.Substring(0, length);
            }
            return text;
        }

        /// <summary>
        /// Locks the panels and repaints before calling DoSign.Now. The values are read through
        /// SelectedIndex, which UpdateDoIt has checked before enabling this button. tipoID is sent
        /// as index plus one, "1" for NIF and "2" for NIE. A birth date "07/03/1990" is sent as
        /// "19900307".
        /// </summary>
        private void buttonSign_Click(object sender, EventArgs e)
        {
            panel1.Enabled = false;
            panel2.Enabled = false;
            this.Refresh();
            DoSign.Now(new FirmanteCompleto()
            {
                nombre = TruncateString(textBoxNombre.Text, 20),
                apellido1 = TruncateString(textBoxApellido1.Text, 25),
                apellido2 = TruncateString(textBoxApellido2.Text, 25),
                ID = textBoxID.Text,
                tipoID = (comboBoxTipoID.SelectedIndex + 1).ToString(),
                candidatura = (string)comboBoxCandidatura.Items[comboBoxCandidatura.SelectedIndex],
                tipoElecciones = (string)comboBoxtipoelecciones.Items[comboBoxtipoelecciones.SelectedIndex],
                codigoINE = (string)comboBoxcircunscripcionINE.Items[comboBoxcircunscripcionINE.SelectedIndex],
                fechanac = GetCalendarDate(textBoxFNac.Text).ToString("yyyyMMdd"),
                certUser = certSelected,
                certChain = certChain
            });
        }


        /// <summary>
        /// False when either array is null, so two nulls don't compare equal; otherwise it compares
        /// the lengths and then each byte.
        /// </summary>
        public static bool CompareArray(byte[] a, byte[] b)
        {
            if (a == null || b == null)
            {
                return false;
            }
            if (a.Length != b.Length)
            {
                return false;
            }

            for (int i = 0; i < a.Length; ++i)
            {
                if (a[i] != b[i])
                {
                    return false;
                }
            }
            return true;
        }

        #endregion

        /// <summary>
        /// Opens the fixed web address through the shell's default handler.
        /// </summary>
        private void pictureBox2_Click(object sender, EventArgs e)
        {
            System.Diagnostics.Process.Start("http://www.melrotor.com/");
        }

    }
}
