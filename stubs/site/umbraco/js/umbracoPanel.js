// Stand-in for the CMS host's panel script: fits the panel to the window.
function resizePanel(id, withMenu) {
	var panel = document.getElementById(id);
	if (panel) panel.style.height = (window.innerHeight - 20) + 'px';
	if (panel) panel.style.overflow = 'auto';
}
