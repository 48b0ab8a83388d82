// Portal runtime 18 (stand-in for the LMS portal): sends the portal's commands to the app and keeps the LMS answers.
var LMS = {
	answers: {},
	last: null,
	Return: function (r) {
		LMS.answers[r.signature] = r;
		LMS.last = r;
		console.log('LMS.Return ' + JSON.stringify(r));
	}
};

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
		LMS_AndroidGateway.LMS_jsCommandString('cmd://' + command);
	}
};

var Portal = {
	signature: 0,
	// query: "cmd=LOGIN&user=…&password=…[&server=…]"; returns the signature its answer carries in LMS.answers.
	Send: function (query) {
		Portal.signature++;
		MobileGateway.Send('CAEWAY_API?' + query + '&signature=' + Portal.signature);
		return Portal.signature;
	},
	// query: "enrolment=…&course_activity=…"; actividad: the content item launched (VistaMatricula.actividad).
	Launch: function (query, actividad) {
		Portal.signature++;
		if (actividad) {
			VistaMatricula.actividad = actividad;
		}
		Contenedor.PantallaCarga(true);
		MobileGateway.Send('LAUNCH_LESSON?' + query + '&signature=' + Portal.signature);
		return Portal.signature;
	}
};

var Contenedor = {
	vista: null,
	cargando: false,
	divContenedor: { style: {} },
	PantallaCarga: function (t) {
		Contenedor.cargando = t;
		console.log('Contenedor.PantallaCarga ' + t);
	},
	PerformLayout: function () {
		console.log('Contenedor.PerformLayout ' + JSON.stringify(Contenedor.divContenedor.style));
	}
};

var VistaPrincipal = { nombre: 'VistaPrincipal' };

var VistaLogin = {
	nombre: 'VistaLogin',
	// The LMS server is not one of ours: the app shows the external LMS's own pages.
	IniciandoLMSExterno: function () {
		console.log('VistaLogin.IniciandoLMSExterno');
		Portal.Send('cmd=START_EXTERNAL_LMS');
	}
};

var VistaMatricula = {
	nombre: 'VistaMatricula',
	actividad: { internalurl: '', lesson_location: '' }
};

Contenedor.vista = VistaLogin;

var Flujo = {
	Guardar: function (completada, score, location) {
		VistaMatricula.actividad.lesson_location = location;
		VistaMatricula.actividad.completion_status = completada ? 'completed' : 'incomplete';
		VistaMatricula.actividad.score = score;
	},
	RegistrarSalidaLeccionZalnotorApp: function (completada, score, location) {
		Flujo.Guardar(completada, score, location);
		console.log('Flujo.RegistrarSalidaLeccionZalnotorApp ' + completada + ' ' + score + ' ' + location);
	},
	SalirLeccionZalnotorApp: function (completada, score, location) {
		Flujo.Guardar(completada, score, location);
		console.log('Flujo.SalirLeccionZalnotorApp ' + completada + ' ' + score + ' ' + location);
	},
	ActualizarLeccionZalnotorApp: function (completada, score, location) {
		Flujo.Guardar(completada, score, location);
		console.log('Flujo.ActualizarLeccionZalnotorApp ' + completada + ' ' + score + ' ' + location);
	},
	LessonFinished: function () {
		Contenedor.PantallaCarga(false);
		console.log('Flujo.LessonFinished');
	}
};

var CaeUtils = {
	ElementAddClass: function (el, c) {
		if (el && (' ' + (el.className || '') + ' ').indexOf(' ' + c + ' ') < 0) {
			el.className = ((el.className || '') + ' ' + c).trim();
		}
	},
	ElementRemoveClass: function (el, c) {
		if (el) {
			el.className = (' ' + (el.className || '') + ' ').replace(' ' + c + ' ', ' ').trim();
		}
	}
};

console.log('caeway.js: portal ready');
