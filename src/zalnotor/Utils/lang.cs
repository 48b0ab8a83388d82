/*
 * Looks up user-interface strings for nine languages in one flat in-memory string table and can
 * dump that table as plain text. The active language comes from the culture held in
 * defaultCulture. Text and GetIdxIdiom resolve that culture to a position in idioms in the same
 * way: first by the full culture name, then by its two-letter language code, and otherwise by
 * falling back to English. Text uses that position to pick a column in the row whose first entry
 * equals the requested key. ExportTexts walks the same rows, labelled with idioms and langNames.
 * All three methods rely on every row being exactly one key followed by one entry per language in
 * idioms order.
 */
using System;
using System.Linq;
using System.Globalization;

namespace zalnotor.Utils
{
    /// <summary>
    /// Static holder for the language tables and lookups, with no instances and no locking. Its
    /// fields are internal and writable, so any code in the assembly can replace the culture or the
    /// arrays; every method reads them again on each call, so such a change affects the next call.
    /// </summary>
    static class Lang
    {
        /// <summary>
        /// Captured once, when the type is first initialized, from the culture current at that
        /// moment. Later changes to the thread culture are not seen unless this field is assigned
        /// again. Text and GetIdxIdiom read it on every call, so assigning a new CultureInfo here
        /// switches the language of all later lookups. Example: with "fr-FR", the full name matches
        /// no entry in idioms, but the two-letter code "fr" matches position 2. Any culture whose
        /// language is not listed, such as "ja-JP", resolves to English in Text and to -1 in
        /// GetIdxIdiom(true).
        /// </summary>
        static internal CultureInfo defaultCulture = CultureInfo.CurrentCulture;

        // IMPORTANTE, CUIDADIN, CUIDADIN!!!!!!!!
        // HE QUITADO el idioma zh-CHT (chino tradicional) PORQUE SE VE IGUAL QUE EL zh-CHS (chino simplificado) EN WINDOWS
        static internal string[] idioms = new string[] {
            "es", "en", "fr", "de", "pt", "it", "pl", "ru", "zh"
        };

        /// <summary>
        /// Flat table read in fixed-width rows of idioms.Length + 1 entries, which is ten here.
        /// Each row holds the lookup key first, then one translation per language in idioms order
        /// (es, en, fr, de, pt, it, pl, ru, zh). Only the first string of a row is the key; the //
        /// labels are not read. So the row labelled APP_NAME is found by "Zalnotor", and rows such
        /// as ConnectionError are found by their Spanish text. Adding a language means adding an
        /// entry to idioms and langNames and one string at the same spot in every row. A row with
        /// nine or eleven entries shifts every row after it. The closing row of empty strings
        /// matches a request for "" and returns "".
        /// </summary>
        static string[] texts = new string[]
        {


            // APP_NAME

            "Zalnotor",
            "Zalnotor",
            "Zalnotor",
            "Zalnotor",
            "Zalnotor",
            "Zalnotor",
            "Zalnotor",
            "Zalnotor",
            "Zalnotor",
            "Zalnotor",

            // app_name

            "app_name",
            "zalnotor",
            "zalnotor",
            "zalnotor",
            "zalnotor",
            "zalnotor",
            "zalnotor",
            "zalnotor",
            "zalnotor",
            "zalnotor",


            
            // AboutKey

            "AboutKey",
            "Acerca de",
            "About",
            "À propos",
            "Über",
            "Sobre",
            "A proposito",
            "O",
            "О",
            "关于",

            // AcceptKey

            "AcceptKey",
            "Aceptar",
            "OK",
            "Accepter",
            "OK",
            "Aceitar",
            "Accetta",
            "Akceptuj",
            "Согласен",
            "确定",

            // ByKey

            "ByKey",
            "Por",
            "By",
            "Par",
            "Durch",
            "Por",
            "Per",
            "Przez",
            "По",
            "通过",

            // CancelKey

            "CancelKey",
            "Cancelar",
            "Cancel",
            "Annuler",
            "Abbrechen",
            "Cancelar",
            "Cancella",
            "Anuluj",
            "Отменить",
            "取消",

            // ChangingLanguageKey

            "ChangingLanguageKey",
            "Cambiando idioma",
            "Changing language",
            "Changement de langue",
            "Sprache wird geändert",
            "Mudando idioma",
            "Si sta modificando la lingua",
            "Trwa zmiana języka",
            "Идёт замена языка",
            "正在更改语言",

            // CheckingContentKey

            "CheckingContentKey",
            "Comprobando contenido de la lección",
            "Checking lesson content",
            "Vérification du contenu de la leçon",
            "Inhalt der Lektion wird überprüft",
            "Comprovando conteúdo da lição",
            "Si sta verificando il contenuto della lezione",
            "Trwa sprawdzanie zawartości lekcji",
            "Идёт проверка содержания урока",
            "正在检查课程内容",
            
            // CheckingRuntimeKey

            "CheckingRuntimeKey",
            "Comprobando runtime",
            "Checking runtime",
            "Vérification de l'exécution",
            "Überprüfen Laufzeit",
            "Verificação de tempo de execução",
            "Controllo runtime",
            "Kontrola czasu pracy",
            "Проверка выполнения",
            "检查运行",
            
            // CheckInternetKey

            "CheckInternetKey",
            "No se pudo conectar con el servidor, compruebe su conexión a internet.",
            "Could not connect to server, check your internet connection.",
            "Impossible de se connecter au serveur, vérifiez votre connexion Internet.",
            "Konnte keine Verbindung zum Server, überprüfen Sie Ihre Internetverbindung.",
            "Não foi possível conectar ao servidor, verifique sua conexão com a internet.",
            "Impossibile connettersi al server, verificare la connessione a internet.",
            "Nie można połączyć się z serwerem, należy sprawdzić swoje połączenie internetowe.",
            "Не могу подключиться к серверу, проверьте подключение к Интернету.",
            "无法连接到服务器，请检查您的互联网连接。",

            // CloseKey

            "CloseKey",
            "Cerrar",
            "Close",
            "Fermer",
            "Schließen",
            "Fechar",
            "Chiudi",
            "Zamknij",
            "Закрыть",
            "关闭",

            // ConnectingKey

            "ConnectingKey",
            "Conectando",
            "Connecting",
            "Connexion",
            "Verbindung wird hergestellt",
            "Conectando",
            "Connessione in corso",
            "Trwa łączenie",
            "Данные подкдючения",
            "正在连接",

            // ConnectionErrorKey

            "ConnectionErrorKey",
            "A ocurrido un error al tratar de conectar con el servidor.\r\nPor favor asegúrese de que el dispositivo está conectado a Internet.",
            "An error occurred when trying to connect to the server.\r\nPlease make sure the device is connected to the Internet.",
            "Une erreur s'est produite lors de la connexion au serveur.\r\nS'il vous plait, assurez-vous que le dispositif soit bien connecté à Internet.",
            "Beim Versuch, Verbindung zum Server aufzunehmen, ist ein Fehler aufgetreten.\r\nBitte überprüfen Sie den Internetanschluss des Geräts",
            "Ocorreu um erro ao tentar conectar-se com o servidor.\r\nPor favor, comprove que o dispositivo está conectado a Internet.",
            "Si è verificato un errore durante il tentativo di connessione al server.\r\nLa preghiamo di verificare la connessione del dispositivo a Internet.",
            "Wystąpił błąd podczas łączenia z serwerem.\r\nProsimy upewnić się, czy urządzenie posiada połączenie z Internetem.",
            "Произошла ошибка при связи с сервером.\r\nПожалуйста, проверьте подключение диспозитива к интертнету.",
            "尝试连接至服务器时发生错误。请确保设备已连接至互联网。",

            // ContinueKey

            "ContinueKey",
            "Continuar",
            "Continue",
            "Continuer",
            "Weiter",
            "Continuar",
            "Continua",
            "Dalej",
            "Продолжить",
            "继续",

            // DatabaseErrorKey

            "DatabaseErrorKey",
            "Error al crear la base de datos.",
            "Error creating database.",
            "Erreur de création de base de données.",
            "Fehler beim Erstellen der Datenbank.",
            "Erro ao criar banco de dados.",
            "Errore durante la creazione del database.",
            "Błąd podczas tworzenia bazy danych.",
            "Ошибка при создании базы данных.",
            "错误创建数据库。",

            // DeletingFilesKey

            "DeletingFilesKey",
            "¿Desea liberar espacio borrando los archivos descargados?",
            "Do you want to free up space by deleting the downloaded files?",
            "Voulez-vous libérer de l'espace en supprimant les fichiers téléchargés?",
            "Wollen Sie durch das Löschen der heruntergeladenen Dateien freizugeben wollen?",
            "Você quer liberar espaço apagando os arquivos baixados?",
            "Vuoi liberare spazio eliminando i file scaricati?",
            "Czy chcesz zwolnić miejsce usuwając pobrane pliki?",
            "Вы хотите, чтобы освободить место, удалив загруженные файлы?",
            "你想删除下载的文件以释放空间？",

            // DownloadErrorKey

            "DownloadErrorKey",
            "No se han podido descargar los archivos necesarios.\r\nCompruebe su conexión a internet.",
            "Unable to download the necessary files.\r\nCheck your internet connection.",
            "Impossible de télécharger les fichiers nécessaires.\r\nVérifiez votre connexion internet.",
            "Unfähig, die notwendigen Dateien herunterladen.\r\nÜberprüfen Sie Ihre Internetverbindung.",
            "Não é possível baixar os arquivos necessários.\r\nVerifique a sua conexão com a internet.",
            "Impossibile scaricare i file necessari.\r\nControlla la tua connessione a Internet.",
            "Nie można pobrać niezbędne pliki.\r\nSprawdź swoje połączenie internetowe.",
            "Не удается загрузить необходимые файлы.\r\nПроверьте подключение к Интернету.",
            "无法下载所需的文件。请检查您的互联网连接。",

            // EmailKey

            "EmailKey",
            "Correo de soporte",
            "Support email",
            "E-mail du support",
            "Unterstützen Sie per E-Mail",
            "Apoio ao e-mail",
            "Supporto e-mail",
            "Obsługuje wiadomości e-mail",
            "Поддержка по электронной почте",
            "支持电子邮件",

            // EndingDateKey

            "EndingDateKey",
            "Fecha de finalización",
            "End date",
            "Date de fin",
            "Abschlussdatum",
            "Data de finalização",
            "Data termine",
            "Data zakończenia",
            "Дата завершения",
            "结束日期",

            // EndingSessionKey

            "EndingSessionKey",
            "Finalizando sesión",
            "Ending session",
            "Fin de la session",
            "Ending-Sitzung",
            "Terminar sessão",
            "Fine sessione",
            "Kończąc sesję",
            "Завершение сессии",
            "结束会话",

            // ExpiredEnrolmentKey

            "ExpiredEnrolmentKey",
            "El periodo de realización de este curso ha finalizado.",
            "The period of completion of this course has expired.",
            "La période de réalisation de ce cours est terminée.",
            "Die Frist für die Durchführung dieses Kurses ist abgelaufen.",
            "O período da realização deste curso terminou.",
            "Il periodo per effettuare il corso è terminato.",
            "Okres na odbycie tego kursu został zakończony.",
            "Период реализации этого курса завершён.",
            "此课程的结束期已过。",

            // FailedKey

            "FailedKey",
            "Suspendida",
            "Failed",
            "Ratée",
            "Nicht bestanden",
            "Reprovada",
            "Bocciata",
            "Niezdana",
            "Не сдан",
            "失败",

            // FreeSpaceKey

            "FreeSpaceKey",
            "Espacio libre de almacenamiento:",
            "Free storage space:",
            "Espace de stockage disponible:",
            "Erhältlich Stauraum:",
            "Disponível espaço de armazenamento:",
            "Disponibile spazio di archiviazione:",
            "Dostępne miejsce przechowywania:",
            "Свободное место хранения:",
            "可用存储空间：",

            // GrammarScoreKey

            "GrammarScoreKey",
            "Nota de gramática",
            "Grammar score",
            "Note de grammaire",
            "Note Grammatik",
            "Nota gramática",
            "Punteggio grammatica",
            "Ocena z gramatyki",
            "Оценка за грамматику",
            "语法分数",

            // HelpKey

            "HelpKey",
            "Ayuda",
            "Help",
            "Assistance",
            "Hilfe",
            "Ajuda",
            "Assistenza",
            "Pomoc",
            "Помощь",
            "帮助",

            // IncompleteKey

            "IncompleteKey",
            "Incompleta",
            "Incomplete",
            "Incomplète",
            "Unvollständig",
            "Incompleta",
            "Incompleta",
            "Niedokończona",
            "Не полный",
            "未完成",

            // InvalidLoginKey

            "InvalidLoginKey",
            "Las credenciales de acceso offline no son válidas.\r\nCompruebe la fecha de su sistema o acceda con conexión a internet.",
            "The offline login credentials are no longer valid.\r\nPlease check your system date or log in with an internet connection.",
            "Les identifiants de connexion hors ligne ne sont plus valables.\r\nS'il vous plaît vérifier la date de votre système ou accéder avec une connexion Internet.",
            "Die Offline-Anmeldeinformationen sind nicht mehr gültig.\r\nBitte überprüfen Sie Ihre Systemdatum oder melden Sie sich mit Internet-Anschluss.",
            "As credenciais de login off-line não são mais válidas.\r\nPor favor, verifique a data do sistema ou entrar com uma conexão à internet.",
            "Le credenziali di accesso non in linea non sono più validi.\r\nSi prega di verificare la data di sistema o effettuare il login con una connessione internet.",
            "W trybie offline dane logowania nie są już ważne.\r\nProszę sprawdzić datę systemową lub zaloguj się za pomocą połączenia internetowego.",
            "Не для автономного учетные данные больше не действительны.\r\nПожалуйста, проверьте системную дату или войти с подключением к интернету.",
            "离线登录凭据不再有效。 请检查您的系统日期或与互联网连接登录。",

            // InvalidSystemDateKey

            "InvalidSystemDateKey",
            "La fecha de su sistema es incorrecta.\r\nCorríjala para poder acceder en modo offline.",
            "Your system date is incorrect.\r\nPlease fix it to be able to log in in offline mode.",
            "Votre date système est incorrecte.\r\nS'il vous plaît corriger pour accéder en mode déconnecté.",
            "Ihr Systemdatum ist falsch.\r\nBitte beheben zu können, im Offline-Modus anmelden.",
            "A data do sistema está incorreto.\r\nPor favor, corrigi-lo para ser capaz de entrar em modo offline.",
            "La data di sistema non è corretta.\r\nSi prega di risolvere il problema di essere in grado di accedere in modalità offline.",
            "Data System jest nieprawidłowy.\r\nPopraw to, aby móc zalogować się w trybie offline.",
            "Ваша дата система является неправильным.\r\nПожалуйста, исправьте это, чтобы иметь возможность войти в автономном режиме.",
            "您的系统日期不正确。 请修正它能够在离线模式登录。",

            // LastAccessKey

            "LastAccessKey",
            "Último acceso",
            "Last access",
            "Dernier accès",
            "Letzter Zugriff",
            "Último acesso",
            "Ultimo accesso",
            "Ostatnie połączenie",
            "Последний вход",
            "上次访问",

            // LaunchErrorKey

            "LaunchErrorKey",
            "Ha ocurrido un error al tratar de iniciar la lección: {ERROR}",
            "An error occurred while trying to start the lesson: {ERROR}",
            "Une erreur est survenue en essayant de commencer la leçon: {ERROR}",
            "Beim Versuch, die Lektion beginnen ist ein Fehler aufgetreten: {ERROR}",
            "Ocorreu um erro ao tentar iniciar a lição: {ERROR}",
            "Si è verificato un errore durante il tentativo di avviare la lezione: {ERROR}",
            "Wystąpił błąd podczas próby uruchomienia lekcji: {ERROR}",
            "Произошла ошибка при попытке начать урок: {ERROR}",
            "试图开始上课时发生错误: {ERROR}",

            // LessonNotAvailableKey

            "LessonNotAvailableKey",
            "Actualmente este tipo de contenido no puede ejecutarse desde tablets",
            "Currently this type of content cannot run from tablets",
            "Ce type de leçon ne peut malheureusement pas être exécuté sur tablets pour le moment",
            "Zurzeit kann diese Art von Lektionen auf Tablet-PCs nicht ausgeführt werden",
            "Atualmente este tipo de lição não pode executar-se desde tablets",
            "Momentaneamente questo tipo di lezione non può essere effettuata da tablet",
            "Obecnie ten rodzaj lekcji nie może być uruchamiany z tabletów",
            "В данный момент этот вид уроков не может реализовываться на планшетном ПК",
            "目前此类型的课程无法从掌上电脑上运行",

            // ListeningScoreKey

            "ListeningScoreKey",
            "Nota de comprensión oral",
            "Listening score",
            "Note de la compréhension orale",
            "Note Hörverständnis",
            "Nota compreensão oral",
            "Punteggio comprensione orale",
            "Ocena z rozumienia wypowiedzi ustnej",
            "Оценка за устную речь",
            "听力分数",

            // MyCoursesKey

            "MyCoursesKey",
            "Mis cursos",
            "My Courses",
            "Mes cours",
            "Meine Kurse",
            "Meus cursos",
            "I miei corsi",
            "Moje kursy",
            "Mои курсы",
            "我的课程",

            // NavigationErrorKey

            "NavigationErrorKey",
            "Error de navegación",
            "Navigation error",
            "Erreur de navigation",
            "Navigationsfehler",
            "Erro de navegação",
            "Errore di navigazione",
            "Błąd nawigacji",
            "Ошибка Навигация",
            "导航误差",

            // NeverKey

            "NeverKey",
            "Nunca",
            "Never",
            "Jamais",
            "Nie",
            "Nunca",
            "Mai",
            "Nigdy",
            "Никогда",
            "从不",
            
            // NoContentKey

            "NoContentKey",
            "No se han descargado todos los ficheros necesarios para poder ejecutar esta lección en modo offline.\r\nConecte el dispositivo a Internet y vuelva a acceder.",
            "Additional files needed to run this lesson in offline mode.\r\nConnect the device to the Internet and re-access.",
            "Tous les fichiers nécessaires à l'exécution de la leçon en mode offline n'ont pas pu être téléchargés.\r\nConnectez le dispositif à internet et réessayez.",
            "Es wurden nicht alle für die Durchführung des Kurses im Offline-Modus notwendigen Dateien heruntergeladen.\r\nStellen Sie erneut eine Verbindung ans Internet her und versuchen Sie es noch einmal.",
            "Não se descarregou todos os ficheiros necessários para poder executar esta lição em modo offline.\r\nConecte o dispositivo a Internete e volte a acessar.",
            "Non sono stati scaricati tutti i file necessari per poter effettuare questa lezione in modalità offline.\r\nÈ necessario connettere il dispositivo a internet e procedere di nuovo all'accesso.",
            "Nie pobrano wszystkich koniecznych plików, by móc rozpocząć tę lekcję w trybie offline.\r\nPołącz urządzenie z Internetem i ponownie spróbuj rozpocząć lekcję.",
            "Файлы необходимые для работы с уроком в режиме оф-лайн загружены не полностью.\r\nПодключитесь к интернет- связи и повторите операцию.",
            "以脱机模式运行此课程仍需要其他文件。将设备连接至互联网并重新访问。",

            // NoKey

            "NoKey",
            "No",
            "No",
            "Non",
            "Nein",
            "Não",
            "No",
            "Nie",
            "Нет",
            "否",

            // NotAttemptedKey

            "NotAttemptedKey",
            "Sin iniciar",
            "Not attempted",
            "Non commencée",
            "Noch nicht begonnen",
            "Sem iniciar",
            "Da iniziare",
            "Nierozpoczęta",
            "Не начат",
            "尚未尝试",

            // PassedKey

            "PassedKey",
            "Aprobada",
            "Passed",
            "Réussie",
            "Bestanden",
            "Aprovada",
            "Superata",
            "Zdana",
            "Сдан",
            "通过",

            // PasswordKey

            "PasswordKey",
            "Contraseña",
            "Password",
            "Mot de passe",
            "Passwort",
            "Contra-senha",
            "Password",
            "Hasło",
            "Пароль",
            "密码",

            // PreferencesKey

            "PreferencesKey",
            "Preferencias",
            "Preferences",
            "Préférences",
            "Vorlieben",
            "Preferências",
            "Preferiti",
            "Preferencje",
            "Предпочтения",
            "首选项",

            // PrivacyKey

            "PrivacyKey",
            "Política de privacidad",
            "Privacy policy",
            "Politique de confidentialité",
            "Datenschutz",
            "Política de Privacidade",
            "Informativa sulla privacy",
            "Polityka prywatności",
            "Политика конфиденциальности",
            "隐私政策",

            // ReadingScoreKey

            "ReadingScoreKey",
            "Nota de comprensión lectora",
            "Reading score",
            "Note de la compréhension en lecture",
            "Note Leseverständnis",
            "Nota compreensão leitora",
            "Punteggio comprensione lettura",
            "Ocena z rozumienia tekstu czytanego",
            "Оценка за чтение",
            "阅读分数",

            // ResumeDownloadsKey

            "ResumeDownloadsKey",
            "Hay descargas pendientes. ¿Desea reanudarlas?",
            "There are pending downloads.  Do you want to resume them?",
            "Il existe des téléchargements en cours. Voulez-vous reprendre?",
            "Es gibt ausstehenden Downloads. Wollen Sie fortsetzen möchten?",
            "Há de downloads pendentes. Você quer continuar?",
            "Ci sono download in corso. Vuoi riprendere?",
            "Istnieją oczekujące pliki do pobrania. Czy chcesz, aby wznowić?",
            "Есть в ожидании загрузки. Вы хотите, чтобы возобновить?",
            "有挂起的下载。你要继续？",

            // RetryKey

            "RetryKey",
            "Reintentar",
            "Try again",
            "Réessayez",
            "Wiederholen",
            "Tente novamente",
            "Prova di nuovo",
            "Ponowić próbę",
            "Повторить",
            "重试",

            // ScoreKey

            "ScoreKey",
            "Nota",
            "Score",
            "Note",
            "Note",
            "Nota",
            "Punteggio",
            "Ocena",
            "Оценка",
            "分数",

            // SendingDataKey

            "SendingDataKey",
            "Enviando datos de la lección",
            "Sending lesson data",
            "Envoi des données de la leçon",
            "Daten der Lektion werden gesendet",
            "Enviando dados da lição",
            "Si stanno inviando i dati della lezione",
            "Trwa wysyłanie danych lekcji",
            "Идёт отправление данных урока",
            "正在发送课程数据",

            // SettingsKey

            "SettingsKey",
            "Ajustes",
            "Settings",
            "Réglages",
            "Einstellungen",
            "Ajustes",
            "Impostazioni",
            "Ustawienia",
            "Настройка",
            "设置",

            // ShowStatusInfoKey

            "ShowStatusInfoKey",
            "Incluir información de estado en el listado de lecciones",
            "Show status information in lesson listing",
            "Inclure l'information d'état dans la liste des leçons",
            "Statusinformation in Lektionenliste anzeigen",
            "Incluir informação do estado na lista de lições",
            "Includi informazioni sullo stato nella lista delle lezioni",
            "Zamieść informację o stanie w wykazie lekcji",
            "Включить информацию o статусе в список уроков",
            "显示课程清单中的状态信息",

            // SiteKey

            "SiteKey",
            "Sitio de asistencia",
            "Support site",
            "Site de support",
            "Support-Website",
            "Site de suporte",
            "Sito di assistenza",
            "Centrum wsparcia",
            "Поддержка сайта",
            "支持网站",

            // SpeakingScoreKey

            "SpeakingScoreKey",
            "Nota de expresión oral",
            "Speaking score",
            "Note de prononciation",
            "Note Aussprache",
            "Nota pronunciação",
            "Punteggio pronuncia",
            "Ocena z wymowy",
            "Оценка за произношение",
            "口语分数",

            // StatsKey

            "StatsKey",
            "Estadísticas",
            "Statistics",
            "Statistiques",
            "Statistiken",
            "Estatísticas",
            "Statistiche",
            "Statystyki",
            "Статистики",
            "统计数据",

            // StatusKey

            "StatusKey",
            "Estado",
            "Status",
            "État",
            "Status",
            "Estado",
            "Stato",
            "Stan",
            "Статус",
            "状态",

            // SynchronizingActivitiesKey

            "SynchronizingActivitiesKey",
            "Sincronizando lecciones con el servidor...",
            "Synchronizing lessons with the server...",
            "Synchronisation des leçons avec le serveur...",
            "Lektionen werden mit dem Server abgestimmt...",
            "Sincronizando lições com o servidor...",
            "Si stanno sincronizzando le lezioni con il server...",
            "Trwa synchronizacja lekcji z serwerem...",
            "Идёт синкронизация уроков с сервером...",
            "正在与服务器同步课程...",

            // TotalTimeKey

            "TotalTimeKey",
            "Tiempo total",
            "Total time",
            "Durée totale",
            "Gesamtzeit",
            "Tempo total",
            "Tempo totale",
            "Całkowity czas",
            "Общее время",
            "总时间",

            // UpdatingContentKey

            "UpdatingContentKey",
            "Actualizando contenido de la lección",
            "Updating lesson content",
            "Actualisation du contenu de la leçon",
            "Inhalt der Lektion wird aktualisiert",
            "Atualizando conteúdo da lição",
            "Si sta aggiornando il contenuto della lezione",
            "Trwa aktualizowanie zawartości lekcji",
            "Идёт обновление содержания урока",
            "正在更新课程内容",

            // UpdatingCoursesKey

            "UpdatingCoursesKey",
            "Actualizando lista de cursos",
            "Updating course list",
            "Actualisation de la liste des cours",
            "Kursliste wird aktualisiert",
            "Atualizando lista de cursos",
            "Aggiornamento lista corsi in corso",
            "Trwa aktualizacja listy kursów",
            "Идёт обновление списка курсов",
            "正在更新课程清单",

            // UpdatingRuntimeKey

            "UpdatingRuntimeKey",
            "Actualizando runtime. Este proceso puede tardar unos minutos.",
            "Updating runtime. This may take a few minutes.",
            "Mise à jour de l'exécution. Cela peut prendre quelques minutes.",
            "Aktualisieren Laufzeit. Dies kann ein paar Minuten dauern.",
            "Atualizando tempo de execução. Isso pode demorar alguns minutos.",
            "Aggiornamento runtime.\nQuesta operazione potrebbe richiedere \nalcuni minuti.",
            "Aktualizacja runtime. Może to potrwać kilka minut.",
            "Обновление выполнения. Это может занять несколько минут.",
            "更新运行。这可能需要几分钟的时间。",

            // UserNameKey

            "UserNameKey",
            "Nombre de usuario",
            "Username",
            "Nom d'utilisateur",
            "Nutzername",
            "Nome do usuário",
            "Nome utente",
            "Nazwa użytkownika",
            "Имя пользователя",
            "用户名",

            // VersionKey

            "VersionKey",
            "Versión",
            "Version",
            "Version",
            "Version",
            "Versão",
            "Version",
            "Wersja",
            "Версия",
            "版本",

            // ViewPrivacyKey

            "ViewPrivacyKey",
            "Ver declaración de privacidad",
            "View privacy statement",
            "Voir déclaration de confidentialité",
            "Sehen Datenschutzerklärung",
            "Ver declaração de privacidade",
            "Mostra sulla privacy",
            "Zobacz szczegóły dotyczące prywatności",
            "Просмотр заявления о конфиденциальности",
            "查看隐私声明",

            // VocabularyScoreKey

            "VocabularyScoreKey",
            "Nota de vocabulario",
            "Vocabulary score",
            "Note de vocabulaire",
            "Note Wortschatz",
            "Nota vocabulário",
            "Punteggio lessico",
            "Ocena ze słownictwa",
            "Оценка за словарный запас",
            "词汇分数",

            // Warning3GConnectionKey

            "Warning3GConnectionKey",
            "La lección necesita descargar algunos ficheros para poder ejecutarse.\r\nActualmente el dispositivo está conectado a Internet a través de una conexión 3G.\r\nSi no dispone de una tarifa plana de datos es recomendable que pulse el botón cancelar y vuelva a acceder conectándose a una red WiFi.",
            "The lesson needs to download some files to run.\r\nCurrently the device is connected to the Internet via a 3G connection.\r\nIf you do not have a fixed rate for downloaded content, we recommend you press the cancel button and then access again by connecting to a WiFi network.",
            "La leçon a besoin de télécharger des fichiers pour pouvoir s'exécuter.\r\nActuellement le dispositif est connecté à Internet via connexion 3G.\r\nSi vous ne disposez pas d'un tarif forfaitaire nous vous recommandons de cliquer sur annuler et de recommencer en vous connectant à un réseau Wifi.",
            "Für diese Lektion müssen einige Dateien heruntergeladen werden.\r\nZurzeit ist die Anwendung über 3G mit dem Internet verbunden.\r\nSollten Sie nicht über eine Flatrate verfügen, empfehlen wir Ihnen, die Abbruch-Taste zu drücken und danach eine erneute Verbindung an ein WiFi-Netzwerk herzustellen.",
            "Esta lição necessita descarregar alguns ficheiros para poder executar-se.\r\nAtualmente o dispositivo está conectado a Internet através de uma conexão 3G.\r\nSe não dispõe de uma tarifa plana é recomendamos que clique no botão cancelar e volte a aceder conectando-se a uma rede WiFi.",
            "È necessario scaricare alcuni file per poter affettuare la lezione.\r\nIn questo momento il dispositivo è connesso a internet con una connessione 3G.\r\nSe non possiede una tariffa fissa si raccomanda di cliccare su cancella e di ripetere l'accesso mediante connessione a una rete WiFi.",
            "Do swojego uruchomienia lekcja potrzebuje pobrać pewne pliki.\r\nObecnie, urządzenie połączone jest z Internetem za pomocą połączenia 3G.\r\nJeżeli nie dysponujesz stałym cennikiem pobierania danych, zalecamy nacisnąć przycisk anuluj i ponownie uruchomić lekcję, przy połączeniu z siecią WiFi.",
            "Необходима загрузка дополнительных файлов для запуска урока.\r\nВ данный момент устройство подключено к интернет-связи через систему 3G.\r\nЕсли вы не располагаете безлимитным тарифом  передачи данных, то рекомендуется кликнуть на клавише «Отменить» и вновь подсоединиться через связь WiFi.",
            "课程需要下载一些文件才能运行。设备当前通过3G连接连接互联网。\r\n如果您没有开通固定资费服务来下载内容，建议您按下取消按钮，然后连接至WiFi网络再进行访问。",

            // WritingScoreKey

            "WritingScoreKey",
            "Nota de expresión escrita",
            "Writing score",
            "Note à l'écrit",
            "Note schriftlicher Ausdruck",
            "Nota escritura",
            "Punteggio scrittura",
            "Ocena z wypowiedzi pisemnej",
            "Оценка за письмо",
            "写作分数",

            // WrongCredentialsKey

            "WrongCredentialsKey",
            "El nombre de usuario o la contraseña no son correctos.",
            "The username or password is incorrect.",
            "Le nom d'utilisateur ou le mot de passe n'est pas correct.",
            "Nutzername oder Passwort sind nicht korrekt.",
            "O nome do usuário ou a contra-senha não são corretos.",
            "Nome utente o password non corretti.",
            "Nazwa użytkownika lub hasło są niepoprawne.",
            "Логин либо пароль - ошибочны.",
            "用户名或密码不正确。",

            // YesKey

            "YesKey",
            "Sí",
            "Yes",
            "Oui",
            "Ja",
            "Sim",
            "Sì",
            "Tak",
            "Да",
            "是",

            // AudioSettingKey

            "AudioSettingKey",
            "No se pudo iniciar la configuración de sonido de Windows.",
            "Could not start Windows audio configuration.",
            "Impossible de démarrer la configuration du son de Windows.",
            "Die Konfiguration des Tons von Windows konnte nicht eingeleitet werden.",
            "Não foi possível iniciar a configuração de som de Windows.",
            "Impossibile avviare la configurazione audio di Windows.",
            "Nie można uruchomić konfiguracji dźwięku w systemie Windows.",
            "Не удалось запустить звуковых настроек Windows.",
            "无法启动 Windows 音频配置。",

            // AccessControlPanelKey

            "AccessControlPanelKey",
            "Acceda manualmente utilizando el panel de control.",
            "Open it manually using the Windows control panel.",
            "Accédez manuellement en utilisant le panneau de contrôle.",
            "Öffnen Sie sie manuell über die Systemsteuerung.",
            "Aceda manualmente utilizando o painel de controle.",
            "Aprire manualmente utilizzando il pannello di controllo di Windows.",
            "Otworzyć go ręcznie za pomocą panelu sterowania systemu Windows.",
            "Откройте его вручную с помощью панели управления Windows.",
            "使用 Windows 控制面板手动打开。",

            // ERROR_CONNECTION
            
            "ERROR_CONNECTION",
            "No se pudo establecer la conexión para descargar los contenidos de la aplicación.\r\n\r\nCompruebe que su conexión a internet esté configurada correctamente, y que antivirus, cortafuegos o proxies no estén bloqueando la conexión.\r\n\r\nSi conecta a internet mediante un proxy que necesita autentificación, introduzca los datos de acceso necesarios.",
            "Could not establish a connection to download the application contents.\r\n\r\nCheck that your internet connection is properly setup, and that antivirus, firewalls or proxies are not blocking the connection.\r\n\r\nIf you connect to internet through a proxy that needs authentication, enter the needed login parameters.",            
            "Impossible d'établir une connexion pour télécharger le contenu de l'application.\r\n\r\nVérifiez que votre connexion Internet est correctement configuré, et que antivirus, pare-feu ou proxies ne sont pas bloque la connexion.\r\n\r\nSi vous vous connectez à Internet via un proxy qui nécessite une authentification, saisissez les paramètres de connexion nécessaires",
            "Konnte keine Verbindung aufbauen, um die Anwendungsinhalte herunterzuladen.\r\n\r\nPrüfen Sie, ob Ihre Internetverbindung korrekt eingerichtet ist, und das Antivirus, Firewalls oder Proxys werden nicht blockiert die Verbindung.\r\n\r\nWenn Sie eine Verbindung zum Internet über einen Proxy, der Authentifizierung benötigt, geben Sie die erforderlichen Anmeldeparameter.",
            "Não foi possível estabelecer uma conexão para baixar os conteúdos de aplicação.\r\n\r\nVerifique se sua conexão com a internet está configurada corretamente, e que antivírus, firewalls ou proxies não estão bloqueando a conexão.\r\n\r\nSe você se conectar à internet através de um proxy que precisa de autenticação, insira os parâmetros de login necessários.",
            "Impossibile stabilire una connessione per scaricare i contenuti dell'applicazione.\r\n\r\nVerificare che la connessione Internet è configurato correttamente, e che antivirus, firewall o proxy non si blocca la connessione.\r\n\r\nSe ci si connette ad internet attraverso un proxy che richiede l'autenticazione, immettere i parametri di accesso necessari.",
            "Nie udało się nawiązać połączenia, aby pobrać zawartość aplikacji.\r\n\r\nSprawdź, czy połączenie internetowe jest poprawnie skonfigurować, a antywirusowe, firewalle i serwery proxy nie blokuje połączenia.\r\n\r\nJeśli łączysz się z Internetem za pośrednictwem serwera proxy, który wymaga uwierzytelnienia, wprowadź potrzebne parametry logowania.",
            "Не удалось установить соединение, чтобы загрузить содержимое приложений.\r\n\r\nУбедитесь, что ваше интернет-соединение правильно установлен, и что антивирусные, межсетевые экраны или прокси не блокирует соединение.\r\n\r\nПри подключении к Интернету через прокси-сервер, который требует аутентификации, введите необходимые параметры для входа.",
            "无法建立连接，下载应用程序的内容。\r\n\r\n请检查您的互联网连接是正确设置，而防病毒，防火墙或代理服务器不阻止连接。\r\n\r\n如果通过需要身份验证的代理连接到互联网上，输入所需的登录参数。",

            // ConnectionError
            
            "Error de conexión",
            "Error de conexión",
            "Connection error",
            "Erreur de connexion",
            "Verbindungsfehler",
            "Erro de conexão",
            "Errore di connessione",
            "Błąd połączenia",
            "Ошибка подключения",
            "连接错误",

            // ProxySettings

            "Configurar proxy",
            "Configurar proxy",
            "Proxy settings",
            "Configuration du proxy",
            "Proxy-Konfiguration",
            "Configuração de proxy",
            "Impostazioni proxy",
            "Ustawienia proxy",
            "Параметры прокси-",
            "代理设置",

            // ProxyAddressUrl

            "Dirección del proxy (ej: [URL])",
            "Dirección del proxy (ej: [URL])",
            "Proxy address (e.g. [URL])",
            "Adresse proxy (par exemple [URL])",
            "Proxy-Adresse (z [URL])",
            "Endereço de proxy (por exemplo [URL])",
            "Indirizzo proxy (ad esempio [URL])",
            "Adres serwera proxy (np [URL])",
            "Адрес прокси (например [URL])",
            "代理服务器地址（如[URL]）",

            // ProxyUserUser

            "Usuario del proxy",
            "Usuario del proxy",
            "Proxy login",
            "Utilisateur proxy",
            "Proxy-Anwender",
            "User proxy",
            "Utente proxy",
            "Użytkownik proxy",
            "Прокси пользователь",
            "代理用户",

            // ProxyUserPassword

            "Contraseña del proxy",
            "Contraseña del proxy",
            "Proxy password",
            "Mot de passe proxy",
            "Proxy-Passwort",
            "Senha Proxy",
            "Password del proxy",
            "Hasło proxy",
            "Пароль прокси",
            "代理服务器的密码",

            // ProxyOptionsInfoText

            "Configuración del proxy",
            "Configuración del proxy (dejar en blanco si no se usa)",
            "Proxy configuration (blank if not used)",
            "Configuration de proxy (vide si non utilisé)",
            "Proxy-Konfiguration (leer, wenn nicht verwendet)",
            "Configuração de proxy (em branco se não for usado)",
            "Configurazione proxy (vuoto se non utilizzato)",
            "Konfiguracja proxy (puste, jeśli nie jest używany)",
            "Конфигурация прокси (пустой, если не используется)",
            "代理配置（空白如果不使用）",

            // ErrorDetailsTitle

            "Detalles del error",
            "Detalles del error",
            "Error details",
            "Détails de l'erreur",
            "Fehlerdetails",
            "Detalhes do erro",
            "Dettagli errore",
            "Szczegóły błędu",
            "Подробности об ошибках",
            "错误详细信息",

            // Retry

            "Reintentar",
            "Reintentar",
            "Try again",
            "Réessayez",
            "Wiederholen",
            "Tente novamente",
            "Prova di nuovo",
            "Ponowić próbę",
            "Повторить",
            "重试",

            // ExitApp

            "Salir",
            "Salir",
            "Exit",
            "Sortir",
            "Beenden",
            "Sair",
            "Esci",
            "Wyjdź",
            "Выход",
            "退出",

            // ErrorUpdatingSynolorStartKey

            "ErrorUpdatingSynolorStartKey",
            "Se produjo un error actualizando el lanzador de la aplicación.",
            "An error occurred while updating the application launcher.",
            "Une erreur est survenue pendant l'actualisation du lanceur d'application.",
            "Während der Aktualisierung des Anwendungsstarter ist ein Fehler aufgetreten.",
            "Ocorreu um erro durante a atualização do lançador de aplicativos.",
            "Si è verificato un errore durante l'aggiornamento di avvio delle applicazioni.",
            "Wystąpił błąd podczas aktualizacji uruchamiania aplikacji.",
            "Произошла ошибка при обновлении запуска приложений.",
            "在更新应用程序启动时发生错误。",

            // ErrorStartingSynolorStartKey

            "ErrorStartingSynolorStartKey",
            "Se produjo un error iniciando el lanzador de la aplicación.",
            "An error occurred while running the application launcher.",
            "Une erreur se est produite lors de l'exécution le lanceur d'application.",
            "Bei Ausführung des Anwendungsstartprogramm ist ein Fehler aufgetreten.",
            "Ocorreu um erro durante a execução do lançador de aplicativos.",
            "Si è verificato un errore durante l'esecuzione di avvio delle applicazioni.",
            "Wystąpił błąd podczas uruchamiania uruchamiania aplikacji.",
            "Произошла ошибка во время выполнения запуска приложений.",
            "在运行应用程序启动时发生错误。",

            // ErrorUnspecifiedKey

            "ErrorUnspecifiedKey",
            "Se produjo un error indeterminado iniciando la aplicación.",
            "An undetermined error occurred while starting the application.",
            "Une erreur indéterminée se est produite lors de démarrer l'application.",
            "Beim Starten der Anwendung eine unbestimmte Fehler aufgetreten.",
            "Ocorreu um erro indeterminado ao iniciar o aplicativo.",
            "Si è verificato un errore durante l'avvio indeterminato l'applicazione.",
            "Wystąpił błąd podczas nieokreślony uruchomieniem aplikacji.",
            "Произошло неопределенным ошибка при запуске приложения.",
            "在启动应用程序时发生不明错误。",

            // ConnectionSettings

            "Configurar conexión",
            "Configurar conexión",
            "Connection settings",
            "Configuration de la connexion",
            "Verbindungskonfiguration",
            "Configuração de conexão",
            "Impostazioni di connessione",
            "Ustawienia połączeńy",
            "Параметры подключения",
            "连接设置",

            // LocalContentConfiguration

            "Configuración de contenido local (CNCP)",
            "Configuración de contenido local (CNCP)",
            "Local content configuration (CNCP)",
            "Configuration de contenu local (CNCP)",
            "Local-Content-Konfiguration (CNCP)",
            "Configuração de conteúdo local (CNCP)",
            "Configurazione contenuto locale (CNCP)",
            "Lokalna konfiguracja treść (CNCP)",
            "Конфигурация Местное содержание (CNCP)",
            "本地内容配置（CNCP）",

            // CncpServerAddress

            "Dirección servidor CNCP (ej: 192.168.1.40:38730)",
            "Dirección servidor CNCP (ej: 192.168.1.40:38730)",
            "CNCP Server address (ex: 192.168.1.40:38730)",
            "Adresse du serveur CNCP (ex: 192.168.1.40:38730)",
            "CNCP Server-Adresse (zB: 192.168.1.40:38730)",
            "CNCP endereço do servidor (ex: 192.168.1.40:38730)",
            "Indirizzo CNCP server (es: 192.168.1.40:38730)",
            "CNCP Adres serwera (ex: 192.168.1.40:38730)",
            "ПАГ адрес сервера (например: 192.168.1.40:38730)",
            "CNCP服务器地址（例如：192.168.1.40:38730）",

            // BackKey

            "BackKey",
            "Volver",
            "Back",
            "Retour",
            "Zurück",
            "Atrás",
            "Indietro",
            "Powrót",
            "Назад",
            "返回",

            // CheckUserBadVersionKey
            
            "CheckUserBadVersionKey",
            "El servicio de cursos SYNOLOR e-learning está temporalmente sin servicio debido a que el software del servidor no está actualizado. Si continúa con problemas contacte con el personal técnico de la plataforma de enseñanza.",
            "The SYNOLOR e-learning course service is temporarily out of service because the server software is not up to date. If the problem persists, please contact the learning platform staff.",
            "Le serveur de cours SYNOLOR e-learning est temporairement hors service dû au fait que le software du serveur n'est pas actualisé. Si ce problème persiste, prenez contact avec le personnel technique de la plateforme d'enseignement.",
            "Der Service der SYNOLOR e-learning-Kurse ist vorübergehend nicht erreichbar, weil die Serversoftware nicht aktualisiert ist. Falls das Problem weiterhin besteht, setzen Sie sich mit dem Personal der Lernplattform in Verbindung.",
            "O serviço de cursos SYNOLOR e-learning encontra-se temporáneamente fora de serviço devido a que o software do servidor não está autalizado. Se o problema persistir, contatar o pessoal técnico da plataforma de ensino.",
            "Il servizio del corso e-learning di SYNOLOR è temporaneamente fuori servizio perché il software di server non è aggiornato. Se il problema persiste, contattare il personale tecnico della piattaforma.",
            "Kursy SYNOLOR e-learning są czasowo nieczynne z uwagi na brak aktualizacji oprogramowania serwera. Jeżeli problemy będą się powtarzać, skonsultuj się z obsługą techniczną platformy edukacyjnej.",
            "Работа курса SYNOLOR e-learnig временно прервана так как software сервера не обновлён. Если проблема продолжается, пожалуйста свяжитесь с сотрудниками учебного центра.",
            "SYNOLOR 电子课程服务暂时失效，因为服务器软件不是最新。如果问题一直存在，请联系学习平台支持人员。",

            // CheckUserNoCreditKey
            
            "CheckUserNoCreditKey",
            "Ha superado el tiempo máximo de ejecución de la lección.",
            "You have exceeded the maximum execution time of the lesson.",
            "Vous avez dépassé le temps maximal d'exécution de la leçon.",
            "Sie haben die maximale Ausführungszeit des Unterrichts überschritten.",
            "Você excedeu o tempo máximo de execução da aula.",
            "Hai superato il tempo massimo di esecuzione della lezione.",
            "Został przekroczony maksymalny czas realizacji tej lekcji.",
            "Вы превысили максимально допустимое время выполнения уроков.",
            "您已超过了教训的最大执行时间。",

            // CheckUserBadLicenseKey
            
            "CheckUserBadLicenseKey",
            "No se pudo encontrar la licencia de cursos para la dirección {ADDRESS}.\r\n\r\nLa dirección podría ser incorrecta, o el servicio de cursos SYNOLOR eLearning podría estar temporalmente sin servicio. Si continúa con problemas contacte con el personal técnico de la plataforma de enseñanza.",
            "Could not find the license management courses for {ADDRESS}.\r\n\r\nThe address may be incorrect, or SYNOLOR courses eLearning service may be temporarily out of service. If you continue with problems, contact the technical staff of the teaching platform.",
            "Impossible de trouver le cours de gestion des licences pour {ADDRESS}.\r\n\r\nL'adresse peut être incorrect, ou le service SYNOLOR cours e-learning peut être temporairement hors service. Si vous continuez à des problèmes, veuillez communiquer avec le personnel technique de la plate-forme d'enseignement.",
            "Nicht finden konnten, Lizenz-Management Kurse für {ADDRESS}.\r\n\r\nDie Adresse kann falsch sein, oder SYNOLOR Kurse eLearning Service vorübergehend außer Betrieb sein. Wenn Sie mit Problemen weiter, an die technischen Mitarbeiter des Lehr-Plattform.",
            "Não foi possível encontrar os cursos de gerenciamento de licenças para {ADDRESS}.\r\n\r\nO endereço pode estar incorreto, ou cursos de eLearning SYNOLOR serviço pode estar temporariamente fora de serviço. Se você continuar com problemas, contate a equipe técnica da plataforma de ensino.",
            "Impossibile trovare i corsi di licenza di gestione per {ADDRESS}.\r\n\r\nL'indirizzo può essere errato, o SYNOLOR corsi eLearning servizio può essere temporaneamente fuori servizio. Se si continua con i problemi, contattare lo staff tecnico della piattaforma di insegnamento.",
            "Nie można znaleźć kursy zarządzania licencjami {ADDRESS}.\r\n\r\nAdres może być nieprawidłowy, lub SYNOLOR kursy e-learning mogą być czasowo wyłączony z eksploatacji. Jeśli w dalszym ciągu z problemami, skontaktuj się z personelu technicznego platformy nauczania.",
            "Не удалось найти курсы управления лицензиями для {ADDRESS}.\r\n\r\nАдрес может быть неправильным, или SYNOLOR курсы электронного обучения технического обслуживания может быть временно вышли из строя. Если вы продолжите с проблемами, обратитесь к техническому персоналу преподавания платформы.",
            "找不到{ADDRESS}的许可证管理课程。\r\n\r\n地址可能不正确，或CAE课程，网上学习服务可能暂时停止服务。如果您有问题继续，请与教学平台技术人员。",

            // CheckUserNoServiceKey
            
            "CheckUserNoServiceKey",
            "El servicio de cursos SYNOLOR e-learning está temporalmente sin servicio. Si continúa con problemas contacte con el personal técnico de la plataforma de enseñanza.",
            "The SYNOLOR e-learning course service is temporarily out of service. If the problem persists, please contact the learning platform staff.",
            "Le service de cours SYNOLOR e-learning est temporairement hors service. Si ce problème persiste, prenez contact avec le personnel technique de la plateforme d'enseignement.",
            "Der Service der SYNOLOR e-learning-Kurse ist vorübergehend nicht erreichbar. Falls das Problem weiterhin besteht, setzen Sie sich mit dem Personal der Lernplattform in Verbindung.",
            "O serviço de cursos SYNOLOR e-learning está temporáneamente fora de serviço. Se o problema persistir, contatar o pessoal técnico da plataforma.",
            "Il servizio del corso e-learning di SYNOLOR è temporaneamente fuori servizio. Se il problema persiste, contattare il personale tecnico della piattaforma.",
            "Kursy SYNOLOR e-learning są czasowo nieczynne. Jeżeli problemy będą się powtarzać, skonsultuj się z obsługą techniczną platformy edukacyjnej.",
            "Работа курса SYNOLOR e-learnig временно прервана. Если проблема продолжается, пожалуйста свяжитесь с техническим персоналом учебного центра.",
            "SYNOLOR 电子课程服务暂时失效。如果问题一直存在，请联系学习平台支持人员。",

            // CheckUserCreditKey
            
            "CheckUserCreditKey",
            "Si necesita más tiempo para estudiar la lección, por favor póngase en contacto con su profesor o tutor, y proporcionar el código de inscripción: XYZ",
            "If you need more time to study the lesson, please contact your teacher or tutor, and provide the enrolment code: XYZ",
            "Si vous avez besoin de plus de temps pour étudier la leçon, s'il vous plaît contactez votre professeur ou tuteur, et fournir le code d'inscription: XYZ",
            "Wenn Sie mehr Zeit, um die Lektion zu lernen brauchen, kontaktieren Sie bitte Ihren Lehrer oder Tutor, und geben Sie den Code Anmeldung: XYZ",
            "Se você precisar de mais tempo para estudar a lição, por favor contacte o seu professor ou tutor, e fornecer o código de inscrição: XYZ",
            "Se avete bisogno di più tempo per studiare la lezione, si prega di contattare il docente o tutor, e fornire il codice di iscrizione: XYZ",
            "Jeśli potrzebujesz więcej czasu na studia lekcji, prosimy o kontakt z nauczyciela lub opiekuna oraz podać kod kursu: XYZ",
            "Если вам нужно больше времени для изучения уроков, пожалуйста, свяжитесь с вашим учителем или преподавателем, а также обеспечить зачисление код: XYZ",
            "如果您需要更多的时间来学习的教训，请联系你的老师或导师，提供招生代码：XYZ",

            "",
            "",
            "",
            "",
            "",
            "",
            "",
            "",
            "",
            "",
        };

        /// <summary>
        /// Obtiene la versión traducida del texto indicado.
        /// </summary>
        /// <param name="text"></param>
        /// <returns></returns>
        static internal string Text(string text)
        {
            // Obtenemos el número de idiomas
            int num_idioms = idioms.GetLength(0);

            // Obtenemos el índice de idioma
            int index = -1;
            // A neutral culture such as "zh" already matches here by its name. The loop does not
            // stop at a match, so the last matching entry wins. That is harmless only while idioms
            // holds no duplicates.
            for (int i = 0; i < num_idioms; i++)
                if (idioms[i] == defaultCulture.Name)
                    index = i;
            // Runs only when no entry in idioms equals the full culture name, which covers
            // regional names such as "es-ES" or "pt-BR". TwoLetterISOLanguageName drops the
            // region, so "es-ES" and "es-MX" both become "es", at position 0. Both "zh-CN" and
            // "zh-TW" become "zh", so both get the single Chinese column. This loop also keeps the
            // last match rather than the first.
            if (index == -1)
                for (int i = 0; i < num_idioms; i++)
                    if (idioms[i] == defaultCulture.TwoLetterISOLanguageName)
                        index = i;
            // Falls back to position 1, the "en" column, so index is never -1 when the row
            // arithmetic below runs. The lookup reads texts[row * 10 + index + 1]; the + 1 skips
            // the key column. Example: French resolves to index 2, and "AboutKey" is row 2, so the
            // key sits at 20 and the answer at 2 * 10 + 2 + 1 = 23, "À propos". The row count is
            // texts.Length / 10 with integer division, so any entries past the last full row are
            // never searched. The first row whose key matches wins. A key that is not found is
            // returned unchanged, so a missing entry shows its raw key instead of throwing.
            if (index == -1)
                index = 1; // Idioma EN por defecto

            // Obtenemos el número de textos
            int num_texts = texts.GetLength(0) / (num_idioms + 1);

            // Buscamos el texto traducido
            for (int i = 0; i < num_texts; i++)
                if (texts[i * (num_idioms + 1)] == text)
                    return texts[i * (num_idioms + 1) + index + 1];

            // Devolvemos el original
            return text;
        }

        /// <summary>
        /// Obtenemos el índice del idioma activo.
        /// </summary>
        /// <returns></returns>
        static internal int GetIdxIdiom(bool noDefault = false)
        {
            // Obtenemos el número de idiomas
            int num_idioms = idioms.GetLength(0);

            // Obtenemos el índice de idioma
            int index = -1;
            // Same full-name pass as in Text, kept as a separate copy. A change to how the
            // language is resolved has to be made in both methods, or Text and this index will
            // disagree about the active language.
            for (int i = 0; i < num_idioms; i++)
                if (idioms[i] == defaultCulture.Name)
                    index = i;
            // Two-letter fallback, as in Text. A culture such as "de-AT" resolves here to 3, and
            // "zh-TW" to 8, the Chinese column.
            if (index == -1)
                for (int i = 0; i < num_idioms; i++)
                    if (idioms[i] == defaultCulture.TwoLetterISOLanguageName)
                        index = i;
            // With noDefault set, an unmatched culture is left at -1 rather than becoming English.
            // A caller can then tell "no supported language" apart from "English was chosen". With
            // the default argument of false, this behaves exactly like the resolution in Text and
            // never returns -1.
            if (index == -1 && (!noDefault))
                index = 1; // Idioma EN por defecto

            // The result is a position in idioms and langNames, from 0 to 8. It is not an offset
            // into texts, where the matching column is this value plus one within a row. The
            // result is -1 only when noDefault is true and neither culture pass matched. A caller
            // must check for that before indexing any array with it.
            return index;
        }

         // Nombres de idiomas
        static internal string[] langNames = new string[] {
            "Español", "English", "Français", "Deutsch", "Português", "Italiano", "Polski", "Русский", "简体中文"
        };

        /// <summary>
        /// Exporta la tabla de textos
        /// </summary>
        static internal string ExportTexts()
        {
            // Builds the export by repeated string concatenation, with "\r\n" line endings
            // throughout. The output starts with one line per language in the form "[code]: name"
            // from idioms and langNames. langNames is read at the same positions as idioms, so it
            // needs at least as many entries. Each row then becomes one block of "[code]: text"
            // lines, with blocks separated by an empty line. The key column is left out, so a
            // block maps back to its key only by its position in the table. Example: the AboutKey
            // block begins "[es]: Acerca de" and "[en]: About".
            string exp = string.Empty;

            // Obtenemos el número de idiomas
            int num_idioms = idioms.GetLength(0);

            // Obtenemos la lisita de idiomas
            for (int h = 0; h < num_idioms; h++)
                exp += "[" + idioms[h] + "]: " + langNames[h] + "\r\n";
            // This blank line ends the language header. Each block below reads column h + 1 of its
            // row, skipping the key, and writes an empty text for any entry that starts with "[".
            // The closing row of empty strings still produces a final block of nine lines with
            // nothing after the colon. Every entry must be non-null, because StartsWith is called
            // on each one.
            exp += "\r\n";

            // Obtenemos el número de textos
            int num_texts = texts.GetLength(0) / (num_idioms + 1);

            // Sacamos cada texto
            for (int i = 0; i < num_texts; i++)
            {
                // Sacamos los textos por idioma
                for (int h = 0; h < num_idioms; h++)
                {
                    // Obtenemos el texto
                    string txt = texts[i * (num_idioms + 1) + h + 1];

                    // Si no está traducido, está vacío
                    if (txt.StartsWith("["))
                        txt = string.Empty;

                    // Montamos el bloque
                    exp += "[" + idioms[h] + "]: " + txt + "\r\n";
                }

                // Siguiente token de texto
                exp += "\r\n";
            }

            // Devolvemos los tetxos exportados
            return exp;
        }

    }
}
