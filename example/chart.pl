% Example chart for the loader stand-in (stubs/loader.pl): a smoking risk check.
box(begin, start, 150, 10, 100, 40, 'Start').
box(smokes, single_choice, 150, 80, 100, 40, 'Do you smoke?').
box(how_old, number_input, 40, 160, 100, 40, 'How old are you?').
box(high, end, 260, 160, 100, 40, 'High risk').
box(medium, end, 0, 240, 90, 40, 'Medium risk').
box(low, end, 110, 240, 90, 40, 'Low risk').
link(begin, smokes, true).
link(smokes, high, yes).
link(smokes, how_old, no).
link(how_old, medium, >(60)).
link(how_old, low, true).
