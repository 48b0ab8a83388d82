// Lesson runtime 13 (stand-in for the lesson player): reads the lesson's caemanifest.xml and lists the files it uses.
SynolorHtmlCourse.finished = false;
SynolorHtmlCourse.score = 0;
if (!SynolorHtmlCourse.lesson_location) {
	SynolorHtmlCourse.lesson_location = '';
}

var MobileGateway = {
	commandLastSent: '',
	commandReceived: true,
	// The command sent that the app has not taken yet (it clears commandLastSent when it takes one).
	GetNextCommand: function () {
		return MobileGateway.commandLastSent;
	},
	Send: function (command) {
		MobileGateway.commandLastSent = command;
		MobileGateway.commandReceived = false;
		AndroidGateway.jsCommandString('cmd://' + command);
	}
};

// Text files asked of the app (downloadtext): it sets <obj>.data and <obj>.response, then calls <obj>.OnFinished().
var Texto = {
	peticiones: 0,
	Leer: function (fichero, extra, alTerminar) {
		var nombre = 'p' + (++Texto.peticiones);
		Texto[nombre] = {
			OnFinished: function () {
				alTerminar(this.response == 'OK' ? this.data : '');
			}
		};
		MobileGateway.Send('downloadtext?curso=' + SynolorHtmlCourse.course_base + '&file=' + encodeURIComponent(fichero) + extra + '&jsobject=Texto.' + nombre);
	},
	Atributos: function (xml, nombre) {
		var valores = [];
		var re = new RegExp(nombre + '="([^"]*)"', 'g');
		var m;
		while ((m = re.exec(xml)) !== null) {
			valores.push(m[1]);
		}
		return valores;
	}
};

var Content = {
	localFiles: [],
	localBasePath: '',
	downloading: false,
	iniciado: false,
	LoadCore: function () {
		MobileGateway.Send('loadcorefinished');
	},
	Initialized: function () {
		console.log('Content.Initialized: ' + Content.localFiles.length + ' local files');
		if (!Content.iniciado) {
			Content.iniciado = true;
			Flujo.Iniciar();
		}
	}
};

var Flujo = {
	tabletAppVersion: 0,
	titulo: '',
	pantallas: [],
	pantalla: 0,
	config: '',
	idioma: '',
	textoIdioma: '',
	audioPlayer: {
		currentTime: 0,
		SoundEnded: function () {
			console.log('Flujo.audioPlayer.SoundEnded at ' + Flujo.audioPlayer.currentTime);
		}
	},
	// The lesson's files as caemanifest.xml lists them: pages, and text files per language.
	caemanifest: {
		ficheros: [],
		idiomas: {},
		Cargar: function (xml) {
			var base = 'curso' + SynolorHtmlCourse.course_base + '/';
			var conBase = function (f) { return base + f; };
			var manifest = Flujo.caemanifest;
			manifest.idiomas = {};
			var resto = xml.replace(/<idioma id="([^"]*)">([\s\S]*?)<\/idioma>/g, function (m, id, cuerpo) {
				manifest.idiomas[id] = Texto.Atributos(cuerpo, 'src').map(conBase);
				return '';
			});
			manifest.ficheros = Texto.Atributos(resto, 'src').map(conBase);
		},
		GetLangFiles: function (lang) {
			return Flujo.caemanifest.idiomas[lang] || [];
		}
	},
	// <lesson_base>.paq/caemanifest.xml → the lesson's pages and language files, then the site config.
	Iniciar: function () {
		Texto.Leer(SynolorHtmlCourse.lesson_base + '.paq:caemanifest.xml', '', function (xml) {
			Flujo.titulo = Texto.Atributos(xml, 'titulo')[0];
			Flujo.caemanifest.Cargar(xml);
			Flujo.pantallas = Flujo.caemanifest.ficheros;
			Texto.Leer('../site.config', '&host=' + encodeURIComponent(SynolorHtmlCourse.host) + '&cache=' + new Date().getTime(), function (config) {
				Flujo.config = config;
				console.log('Flujo: lesson "' + Flujo.titulo + '", ' + Flujo.pantallas.length + ' pages, config: ' + config.split('\n').join('; '));
				MobileGateway.Send('flujostartok');
			});
		});
	},
	GetUsedFiles: function () {
		var ficheros = Flujo.caemanifest.ficheros.slice();
		for (var id in Flujo.caemanifest.idiomas) {
			ficheros = ficheros.concat(Flujo.caemanifest.idiomas[id]);
		}
		return ficheros;
	},
	Start3_ContenidoListo: function () {
		Flujo.pantalla = parseInt(SynolorHtmlCourse.lesson_location, 10) || 1;
		SynolorHtmlCourse.lesson_location = '' + Flujo.pantalla;
		console.log('Flujo.Start3_ContenidoListo: lesson ready at page ' + Flujo.pantalla + ' of ' + Flujo.pantallas.length);
	},
	// Next page: the lesson's location, score (0-100) and end follow it, and the app is told.
	Avanzar: function () {
		if (Flujo.pantalla < Flujo.pantallas.length) {
			Flujo.pantalla++;
		}
		SynolorHtmlCourse.lesson_location = '' + Flujo.pantalla;
		SynolorHtmlCourse.score = Math.round(100 * Flujo.pantalla / Flujo.pantallas.length);
		SynolorHtmlCourse.finished = Flujo.pantalla == Flujo.pantallas.length;
		console.log('Flujo.Avanzar: page ' + Flujo.pantalla + ', score ' + SynolorHtmlCourse.score + ', finished ' + SynolorHtmlCourse.finished);
		MobileGateway.Send('updatelessonprogress');
	},
	ExitCommandDone: function () {
		console.log('Flujo.ExitCommandDone');
	},
	AudioRecorder_GrabacionTerminada: function () {
		console.log('Flujo.AudioRecorder_GrabacionTerminada: ' + _AudioRecorder[0].bufferBase64.length + ' base64 chars');
	},
	AudioRecorder_ReproduccionTerminada: function () {
		console.log('Flujo.AudioRecorder_ReproduccionTerminada');
	},
	// The app calls it once the language's files are stored; the lesson then shows its text.
	RealizarCambioIdioma: function (lang) {
		Flujo.idioma = lang;
		var fichero = Flujo.caemanifest.GetLangFiles(lang)[0];
		if (!fichero) {
			console.log('Flujo.RealizarCambioIdioma ' + lang + ': no text');
			return;
		}
		Texto.Leer(fichero.substring(fichero.indexOf('/') + 1).replace('/', ':'), '', function (texto) {
			Flujo.textoIdioma = texto;
			console.log('Flujo.RealizarCambioIdioma ' + lang + ': ' + texto);
		});
	}
};

var BarraBotones = {
	MostrarIconoDescargando: function (b) {
		console.log('BarraBotones.MostrarIconoDescargando ' + b);
	},
	EmpezarReconocimientoVoz: function () {
		console.log('BarraBotones.EmpezarReconocimientoVoz');
	}
};

var _AudioRecorder = [{ bufferBase64: '' }, { bufferBase64: '' }];

var VentanaMensajeTutor = {
	MensajeEnviadoOK: function () {
		console.log('VentanaMensajeTutor.MensajeEnviadoOK');
	},
	ErrorEnEnvioMensaje: function () {
		console.log('VentanaMensajeTutor.ErrorEnEnvioMensaje');
	}
};

// Voice recognition through the app (initvoicerecog / evaluatepronunciation / chooseoption); it answers in ajax.
var ReconocimientoVoz = {
	disponible: true,
	host: SynolorHtmlCourse.host,
	idioma: 'en',
	descripcionCliente: 'Zalnotor',
	peticion: '',
	resultado: '',
	ajax: {
		readyState: 0,
		status: 0,
		responseText: '',
		onreadystatechange: function () {
			var ajax = ReconocimientoVoz.ajax;
			if (ajax.readyState == 4) {
				ReconocimientoVoz.resultado = ajax.status == 200 ? ajax.responseText : '';
				if (ReconocimientoVoz.peticion == 'Available') {
					ReconocimientoVoz.disponible = ReconocimientoVoz.resultado == 'true';
				}
				console.log('ReconocimientoVoz ' + ReconocimientoVoz.peticion + ': ' + ajax.status + ' ' + ajax.responseText);
			}
		}
	},
	Enviar: function (peticion, comando) {
		ReconocimientoVoz.peticion = peticion;
		ReconocimientoVoz.ajax.readyState = 1;
		MobileGateway.Send(comando);
	},
	Inicializar: function (host, idioma, descripcionCliente) {
		ReconocimientoVoz.Enviar('Available', 'initvoicerecog?host=' + encodeURIComponent(host) + '&language=' + idioma + '&client=' + encodeURIComponent(descripcionCliente));
	},
	EvaluarPronunciacion: function (texto, recorderId) {
		ReconocimientoVoz.Enviar('EvaluatePronunciation', 'evaluatepronunciation?text=' + encodeURIComponent(texto) + '&audio=' + encodeURIComponent(_AudioRecorder[recorderId].bufferBase64));
	},
	ElegirOpcion: function (opciones, recorderId) {
		ReconocimientoVoz.Enviar('ChooseOption', 'chooseoption?options=' + encodeURIComponent(opciones.join('|')) + '&audio=' + encodeURIComponent(_AudioRecorder[recorderId].bufferBase64));
	}
};

MobileGateway.Send('initializecontent');
