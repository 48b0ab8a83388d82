// Lesson runtime 11 (stand-in for the lesson player): reads the lesson that curso.xml names and lists the files it uses.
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
	ficheros: [],
	config: '',
	idioma: '',
	audioPlayer: {
		currentTime: 0,
		SoundEnded: function () {
			console.log('Flujo.audioPlayer.SoundEnded at ' + Flujo.audioPlayer.currentTime);
		}
	},
	// curso.xml → the lesson file of lesson_base → its screens and audio files, then the site config.
	Iniciar: function () {
		var base = 'curso' + SynolorHtmlCourse.course_base + '/';
		Texto.Leer('curso.paq:curso.xml', '', function (curso) {
			var fichero = Texto.Atributos(curso, 'fichero')[SynolorHtmlCourse.lesson_base - 1];
			Texto.Leer('curso.paq:' + fichero, '', function (leccion) {
				Flujo.titulo = Texto.Atributos(leccion, 'titulo')[0];
				var textos = Texto.Atributos(leccion, 'texto');
				var audios = Texto.Atributos(leccion, 'audio');
				Flujo.pantallas = [];
				Flujo.ficheros = [];
				for (var i = 0; i < textos.length; i++) {
					Flujo.pantallas.push({ texto: textos[i], audio: base + audios[i] });
					if (Flujo.ficheros.indexOf(base + audios[i]) < 0) {
						Flujo.ficheros.push(base + audios[i]);
					}
				}
				Texto.Leer('../site.config', '&host=' + encodeURIComponent(SynolorHtmlCourse.host) + '&cache=' + new Date().getTime(), function (config) {
					Flujo.config = config;
					console.log('Flujo: lesson "' + Flujo.titulo + '", ' + Flujo.pantallas.length + ' screens, config: ' + config.split('\n').join('; '));
					MobileGateway.Send('flujostartok');
				});
			});
		});
	},
	ListarFicherosUsados: function () {
		return Flujo.ficheros;
	},
	Start11_ContenidoListo: function () {
		Flujo.pantalla = parseInt(SynolorHtmlCourse.lesson_location, 10) || 1;
		SynolorHtmlCourse.lesson_location = '' + Flujo.pantalla;
		console.log('Flujo.Start11_ContenidoListo: lesson ready at screen ' + Flujo.pantalla + ' of ' + Flujo.pantallas.length);
	},
	// Next screen: the lesson's location, score (0-100) and end follow it, and the app is told.
	Avanzar: function () {
		if (Flujo.pantalla < Flujo.pantallas.length) {
			Flujo.pantalla++;
		}
		SynolorHtmlCourse.lesson_location = '' + Flujo.pantalla;
		SynolorHtmlCourse.score = Math.round(100 * Flujo.pantalla / Flujo.pantallas.length);
		SynolorHtmlCourse.finished = Flujo.pantalla == Flujo.pantallas.length;
		console.log('Flujo.Avanzar: screen ' + Flujo.pantalla + ', score ' + SynolorHtmlCourse.score + ', finished ' + SynolorHtmlCourse.finished);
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
	RealizarCambioIdioma: function (lang) {
		Flujo.idioma = lang;
		console.log('Flujo.RealizarCambioIdioma ' + lang);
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
