/*
 * Holds every text of the launcher in three languages and returns the one that matches the current
 * language code. Get looks a key up in Texts and falls back to English and then to the key itself.
 * Fmt adds culture-aware formatting on top of Get. DetectDefault chooses the starting code from
 * the game's saved setting or from the system's UI language. AllComplete reports any text a
 * language still lacks.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace IxnoFen
{
    // Texts of the launcher in the three languages of the game. The codes are the ones the game
    // keeps in its registry value PegasusLanguage, so the launcher and the client agree.
    internal static class L
    {
        /// <summary>
        /// Codes, Names, CultureNames and each row of Texts share one order, so one index picks the
        /// same language in all of them. Get relies on English being at index 2.
        /// </summary>
        public static readonly string[] Codes = { "Por", "Spn", "Eng" };
        /// <summary>
        /// Display names for the language picker, each in its own language.
        /// </summary>
        public static readonly string[] Names = { "Português", "Español", "English" };
        /// <summary>
        /// Cultures that Culture hands to string.Format, in the order of Codes.
        /// </summary>
        private static readonly string[] CultureNames = { "pt-BR", "es-ES", "en-US" };

        /// <summary>
        /// The scene reads every text through L on each frame, so setting the code switches the
        /// whole window at once. A code outside Codes shows English.
        /// </summary>
        public static string Code { get; set; } = "Eng";

        /// <summary>
        /// Array.IndexOf matches exactly and is case-sensitive, so "eng" or any unknown code gives
        /// -1. Normalize gives the exact spelling.
        /// </summary>
        public static int Index => Array.IndexOf(Codes, Code);

        /// <summary>
        /// Numbers in Fmt use the language's separators: with "Por", 1.5 is written as "1,5". When
        /// Index is -1 the culture falls back to en-US.
        /// </summary>
        public static CultureInfo Culture => CultureInfo.GetCultureInfo(Index >= 0 ? CultureNames[Index] : "en-US");

        /// <summary>
        /// Looks a text up in three steps: the current language if its entry is not empty, else
        /// English, else the key itself. For example, with Code "Spn" and an empty Spanish entry,
        /// the English text is shown.
        /// </summary>
        public static string Get(string key)
        {
            string[] t;
            // An unknown key comes back unchanged, so a missing text shows up on screen as its key
            // rather than throwing.
            if (!Texts.TryGetValue(key, out t)) return key;
            int i = Index;
            // i is -1 for an unknown code, which skips straight to English.
            if (i >= 0 && !string.IsNullOrEmpty(t[i])) return t[i];
            // An empty English entry as well leaves only the key.
            return string.IsNullOrEmpty(t[2]) ? key : t[2];
        }

        /// <summary>
        /// Formats the text for key with the current Culture.
        /// </summary>
        public static string Fmt(string key, params object[] args)
        {
            // Callers pass StatusArg.Split('|'), which can hold fewer values than the text has
            // placeholders. The missing ones are padded as empty, so the line still reads instead
            // of throwing; extra values are simply not shown.
            Array.Resize(ref args, Math.Max(args.Length, 9));
            // Array.Resize fills the added slots with null, which string.Format writes as nothing.
            // With two values and a text using {0} to {2}, the third place comes out empty.
            // Placeholders therefore go up to {8}, the ninth slot.
            return string.Format(Culture, Get(key), args);
        }

        /// <summary>
        /// Returns one of the entries of Codes, preferring what the game last saved over what the
        /// system reports.
        /// </summary>
        public static string DetectDefault()
        {
            // Normalize turns a saved "por" into "Por" and gives null for a missing or unknown
            // value, which falls through to the system's language.
            string saved = Normalize(GameSettings.ReadLang());
            // A saved code only counts if it is one of the three in Codes.
            if (saved != null) return saved;
            // The kernel32 call exists only on Windows; elsewhere the UI culture stands in for it.
            try { return FromLangId(Native.GetUserDefaultUILanguage()); }
            catch { return FromLangId(CultureInfo.CurrentUICulture.LCID); }
        }

        /// <summary>
        /// Maps a Windows language id to a code, with English for every language other than
        /// Portuguese and Spanish.
        /// </summary>
        public static string FromLangId(int langId)
        {
            // The low ten bits are the primary language, shared by every country's variant
            // (1046 Brazil and 2070 Portugal are both 0x16).
            int primary = langId & 0x3FF;
            // 3082 (Spain, modern sort) is 0x0C0A, whose low bits are 0x0A, giving "Spn". 1033
            // (United States) is 0x0409, whose primary 0x09 gives "Eng".
            return primary == 0x16 ? "Por" : primary == 0x0A ? "Spn" : "Eng";
        }

        /// <summary>
        /// Gives the entry of Codes that matches code ignoring case, in its own spelling. Null or
        /// anything else gives null.
        /// </summary>
        public static string Normalize(string code)
        {
            // string.Equals with a null code is false, so null never matches.
            foreach (string c in Codes)
                if (string.Equals(c, code, StringComparison.OrdinalIgnoreCase)) return c;
            return null;
        }

        /// <summary>
        /// Checks that every key has a non-empty text in every language in Codes, for example as a
        /// build or test check.
        /// </summary>
        public static bool AllComplete(out string missing)
        {
            var gaps = new List<string>();
            // Each key is checked at every index of Codes, so every row needs one entry per
            // language.
            foreach (var e in Texts)
                for (int i = 0; i < Codes.Length; i++)
                    if (string.IsNullOrEmpty(e.Value[i])) gaps.Add(e.Key + " (" + Codes[i] + ")");
            // Each gap reads like "tagline (Spn)", and they are joined with commas. A complete
            // table leaves missing null.
            missing = gaps.Count > 0 ? string.Join(", ", gaps) : null;
            // True only when no gap was found, so missing is null exactly when the table is
            // complete.
            return missing == null;
        }

        // One row per key: Portuguese, Spanish, English. The intro shows the in_* texts in
        // capitals and adds its own dots, so they carry none.
        internal static readonly Dictionary<string, string[]> Texts = new Dictionary<string, string[]>
        {
            ["tagline"] = new[] { "Sua aventura começa aqui", "Tu aventura empieza aquí", "Your adventure starts here" },

            ["in_loading"] = new[] { "Carregando", "Cargando", "Loading" },
            ["in_connecting"] = new[] { "Conectando", "Conectando", "Connecting" },
            ["in_updating_launcher"] = new[] { "Atualizando o launcher", "Actualizando el launcher", "Updating the launcher" },
            ["in_verifying"] = new[] { "Verificando arquivos", "Verificando archivos", "Verifying files" },
            ["in_downloading"] = new[] { "Baixando arquivos", "Descargando archivos", "Downloading files" },
            ["in_extracting"] = new[] { "Extraindo arquivos", "Extrayendo archivos", "Extracting files" },
            ["in_ready"] = new[] { "Pronto para jogar", "Listo para jugar", "Ready to play" },
            ["in_close_game"] = new[] { "Feche o jogo para atualizar", "Cierra el juego para actualizar", "Close the game to update" },
            ["in_error"] = new[] { "Algo deu errado", "Algo salió mal", "Something went wrong" },
            ["in_offline"] = new[] { "Sem conexão", "Sin conexión", "No connection" },
            ["in_restarting"] = new[] { "Reiniciando", "Reiniciando", "Restarting" },
            ["in_installing"] = new[] { "Instalando", "Instalando", "Installing" },
            ["in_starting"] = new[] { "Iniciando", "Iniciando", "Starting" },

            ["st_idle"] = new[] { "Aguardando...", "Esperando...", "Waiting..." },
            ["st_connecting"] = new[] { "Conectando ao servidor de atualização...", "Conectando con el servidor de actualizaciones...", "Connecting to the update server..." },
            ["st_check_launcher"] = new[] { "Procurando atualização do launcher...", "Buscando actualización del launcher...", "Checking for a launcher update..." },
            ["st_update_launcher"] = new[] { "Atualizando o launcher...", "Actualizando el launcher...", "Updating the launcher..." },
            ["st_restarting"] = new[] { "Reiniciando o launcher...", "Reiniciando el launcher...", "Restarting the launcher..." },
            ["st_verifying"] = new[] { "Verificando arquivos...", "Verificando archivos...", "Verifying files..." },
            ["st_lite_cleanup"] = new[] { "Removendo arquivos que o cliente leve não usa...", "Quitando archivos que el cliente ligero no usa...", "Removing files the lite client doesn't use..." },
            ["st_downloading"] = new[] { "Baixando arquivos...", "Descargando archivos...", "Downloading files..." },
            ["st_downloading_package"] = new[] { "Baixando pacote...", "Descargando paquete...", "Downloading package..." },
            ["st_extracting"] = new[] { "Extraindo arquivos...", "Extrayendo archivos...", "Extracting files..." },
            ["st_ready"] = new[] { "Tudo atualizado. Pronto para jogar!", "Todo actualizado. ¡Listo para jugar!", "Up to date. Ready to play!" },
            ["st_cancelled"] = new[] { "Atualização cancelada", "Actualización cancelada", "Update cancelled" },
            ["st_bad_manifest"] = new[] { "O servidor enviou uma lista de arquivos inválida", "El servidor envió una lista de archivos no válida", "The server sent an invalid file list" },
            ["st_error"] = new[] { "Erro na atualização: {0}", "Error de actualización: {0}", "Update error: {0}" },
            ["st_failed"] = new[] { "Não foi possível atualizar {0} arquivo(s)", "No se pudo actualizar {0} archivo(s)", "Could not update {0} file(s)" },
            ["st_disk_space"] = new[] { "Espaço em disco insuficiente: precisa de {0}, livre {1}", "Espacio en disco insuficiente: se necesitan {0}, libres {1}", "Not enough disk space: {0} needed, {1} free" },
            ["st_offline_ok"] = new[] { "Sem conexão, mas você pode jogar ({0})", "Sin conexión, pero puedes jugar ({0})", "No connection, but you can still play ({0})" },
            ["st_offline_fail"] = new[] { "Sem conexão com o servidor: {0}", "Sin conexión con el servidor: {0}", "Can't reach the server: {0}" },
            ["st_game_missing"] = new[] { "{0} não encontrado. Verifique os arquivos", "No se encontró {0}. Verifica los archivos", "{0} not found. Verify the files" },
            ["st_game_running"] = new[] { "Feche o {0} para atualizar o jogo", "Cierra {0} para actualizar el juego", "Close {0} to update the game" },
            ["st_play_error"] = new[] { "Não foi possível iniciar o jogo: {0}", "No se pudo iniciar el juego: {0}", "Could not start the game: {0}" },
            ["st_install_folder"] = new[] { "Preparando a pasta...", "Preparando la carpeta...", "Preparing the folder..." },
            ["st_install_shortcuts"] = new[] { "Criando atalhos...", "Creando accesos directos...", "Creating shortcuts..." },

            ["inst_title"] = new[] { "Instalar IxnoFen", "Instalar IxnoFen", "Install IxnoFen" },
            ["lbl_install_folder"] = new[] { "Pasta de instalação", "Carpeta de instalación", "Install folder" },
            ["btn_browse"] = new[] { "Procurar", "Examinar", "Browse" },
            ["browse_desc"] = new[] { "Escolha a pasta onde o IxnoFen será instalado", "Elige la carpeta donde se instalará IxnoFen", "Choose the folder to install IxnoFen in" },
            ["chk_desktop"] = new[] { "Criar atalho na área de trabalho", "Crear acceso directo en el escritorio", "Create a desktop shortcut" },
            ["chk_lite"] = new[] { "Cliente leve (download menor, para PCs mais fracos)", "Cliente ligero (descarga menor, para PC modestos)", "Lite client (smaller download, for weaker PCs)" },
            ["btn_install"] = new[] { "Instalar", "Instalar", "Install" },
            ["inst_hint"] = new[] { "Os arquivos do jogo são baixados depois da instalação", "Los archivos del juego se descargan tras la instalación", "The game files are downloaded after installing" },
            ["err_not_writable"] = new[] { "Não é possível gravar nesta pasta. Escolha outra ou execute como administrador.", "No se puede escribir en esta carpeta. Elige otra o ejecuta como administrador.", "This folder can't be written to. Choose another one or run as administrator." },
            ["uninst_confirm"] = new[] { "Desinstalar o IxnoFen e apagar os arquivos da pasta {0}?", "¿Desinstalar IxnoFen y borrar sus archivos de la carpeta {0}?", "Uninstall IxnoFen and delete its files from the folder {0}?" },
            ["uninst_done"] = new[] { "O IxnoFen foi removido.", "IxnoFen se ha desinstalado.", "IxnoFen was removed." },

            ["menu_site"] = new[] { "Site", "Sitio web", "Website" },
            ["menu_register"] = new[] { "Cadastro", "Registro", "Register" },
            ["menu_ranking"] = new[] { "Ranking", "Ranking", "Ranking" },
            ["menu_donate"] = new[] { "Doações", "Donaciones", "Donate" },
            ["menu_settings"] = new[] { "Ajustes", "Ajustes", "Settings" },
            ["discord_soon"] = new[] { "Em breve", "Próximamente", "Coming soon" },
            ["discord_desc"] = new[] { "Converse com a comunidade", "Habla con la comunidad", "Chat with the community" },
            ["discord_btn"] = new[] { "Entrar no Discord", "Únete al Discord", "Join Discord" },
            ["srv_checking"] = new[] { "Verificando servidor", "Comprobando servidor", "Checking server" },
            ["srv_online"] = new[] { "Servidor online", "Servidor en línea", "Server online" },
            ["srv_offline"] = new[] { "Servidor offline", "Servidor fuera de línea", "Server offline" },
            ["lbl_file"] = new[] { "Arquivo", "Archivo", "File" },
            ["lbl_total"] = new[] { "Total", "Total", "Total" },
            ["files_fmt"] = new[] { "{0} de {1} arquivos", "{0} de {1} archivos", "{0} of {1} files" },
            ["eta_fmt"] = new[] { "faltam {0}", "quedan {0}", "{0} left" },
            ["btn_play"] = new[] { "Jogar", "Jugar", "Play" },
            ["btn_retry"] = new[] { "Tentar de novo", "Reintentar", "Retry" },

            ["settings_title"] = new[] { "Configurações", "Configuración", "Settings" },
            ["set_language"] = new[] { "Idioma", "Idioma", "Language" },
            ["set_display"] = new[] { "Modo de tela", "Modo de pantalla", "Display mode" },
            ["set_resolution"] = new[] { "Resolução", "Resolución", "Resolution" },
            ["dm_fullscreen"] = new[] { "Tela cheia", "Pantalla completa", "Fullscreen" },
            ["dm_windowed"] = new[] { "Janela", "Ventana", "Windowed" },
            ["dm_borderless"] = new[] { "Janela sem bordas", "Ventana sin bordes", "Borderless window" },
            ["res_native"] = new[] { "(nativa)", "(nativa)", "(native)" },
            ["set_options"] = new[] { "Opções", "Opciones", "Options" },
            ["set_sound"] = new[] { "Efeitos sonoros", "Efectos de sonido", "Sound effects" },
            ["set_music"] = new[] { "Música", "Música", "Music" },
            ["set_quality"] = new[] { "Qualidade gráfica", "Calidad gráfica", "Graphics quality" },
            ["q_low"] = new[] { "Baixa", "Baja", "Low" },
            ["q_medium"] = new[] { "Média", "Media", "Medium" },
            ["q_high"] = new[] { "Alta", "Alta", "High" },
            ["q_ultra"] = new[] { "Ultra", "Ultra", "Ultra" },
            ["q_custom"] = new[] { "Personalizada", "Personalizada", "Custom" },
            ["q_hint"] = new[] { "Menor qualidade roda mais leve", "Menos calidad, más fluidez", "Lower quality runs smoother" },
            ["set_lite"] = new[] { "Cliente leve", "Cliente ligero", "Lite client" },
            ["lite_hint"] = new[] { "Download menor e gráficos mais leves", "Descarga menor y gráficos más ligeros", "Smaller download and lighter graphics" },
            ["set_install_path"] = new[] { "Pasta de instalação", "Carpeta de instalación", "Install folder" },
            ["set_verify"] = new[] { "Verificar arquivos", "Verificar archivos", "Verify files" },
            ["btn_cancel"] = new[] { "Cancelar", "Cancelar", "Cancel" },
            ["btn_save"] = new[] { "Salvar", "Guardar", "Save" },
            ["set_note"] = new[] { "As mudanças valem na próxima vez que o jogo abrir", "Los cambios se aplican la próxima vez que abras el juego", "Changes apply the next time the game starts" },
        };
    }
}
